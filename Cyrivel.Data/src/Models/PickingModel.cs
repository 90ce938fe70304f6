/*
 * Holds the data shapes for order reservation and picking screens: flat listing rows, the
 * PickingModel view model, per-line and per-serial detail types, stock-check results and
 * change-tracking records. PickingModel carries one form's fields together with every list a page
 * may render, so a single object can move between a page and whatever fills it. Nothing here
 * computes a value. The only logic is constructors that pre-create collections, so consumers can
 * enumerate them before anything is loaded. Validation and labels come from DataAnnotations
 * attributes, and most label and error texts are looked up by key on Resources.Localization.
 */
using Cyrivel.Data.Model;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;

namespace Cyrivel.Data.Models
{
    /// <summary>
    /// One row of a to-pick listing. CreatedDate is a string here, so whoever fills the row decides
    /// the date format. The three totals are decimal, so fractional quantities are kept as they
    /// are.
    /// </summary>
    public class ToPickList
    {
        public long PickingId { get; set; }
        public string PickingRefNo { get; set; }
        public string OrderRefNo { get; set; }
        public string DocType { get; set; }
        public string Remark { get; set; }
        public string Customer { get; set; }
        public string DestinationWarehouse { get; set; }
        public string CreatedDate { get; set; }
        public decimal TotalOrderQty { get; set; }
        public decimal TotalToPickQty { get; set; }
        public decimal TotalPickedQty { get; set; }

        public ToPickList() { }
    }

    /// <summary>
    /// Has a SKU but no serial field, unlike PickingOrderDetailed, so one row can stand for many
    /// serials. OrderQty, ToPickQty and ScannedQty sit side by side, and nothing here keeps them
    /// consistent with each other.
    /// </summary>
    public class PickingOrderSummary
    {
        public string Type { get; set; }
        public long PickingId { get; set; }
        public string PickingRefNo { get; set; }
        public string SKU { get; set; }
        public decimal OrderQty { get; set; }
        public decimal ToPickQty { get; set; }
        public decimal ScannedQty { get; set; }

        public PickingOrderSummary() { }
    }

    /// <summary>
    /// Serial-level row that links PickingSerialId to ItemSerialId. Generated and Scanned are
    /// independent booleans, so a row may have either, both or neither set.
    /// </summary>
    public class PickingOrderDetailed
    {
        public string Type { get; set; }
        public long PickingId { get; set; }
        public string PickingRefNo { get; set; }
        public long PickingSerialId { get; set; }
        public long ItemSerialId { get; set; }
        public string Serial { get; set; }
        public string SKU { get; set; }
        public string Description { get; set; }
        public decimal Qty { get; set; }
        public bool Generated { get; set; }
        public bool Scanned { get; set; }

        public PickingOrderDetailed() { }
    }
    /// <summary>
    /// A serial row that carries no picking keys. Unlike the other quantity fields in this file,
    /// Qty is an int rather than a decimal.
    /// </summary>
    public class PickingOrderInvalid
    {
        public long ItemSerialId { get; set; }
        public string Serial { get; set; }
        public string SKU { get; set; }
        public string Description { get; set; }
        public int Qty { get; set; }

        public PickingOrderInvalid() { }
    }




    /// <summary>
    /// View model for a reservation or picking page. The scalar properties are form fields checked
    /// by their attributes, and the lists hold rows for tables, pickers and stock warnings.
    /// </summary>
    public class PickingModel

    {
        /// <summary>
        /// Creates an empty list for each of the sixteen List properties, so a view can loop over
        /// any of them without a null check. The three SelectList properties are not created here
        /// and stay null until assigned.
        /// </summary>
        public PickingModel()

        {

            this.OrderList = new List<a_order>();
            this.PickingOrderList = new List<a_picking>();

            this.OrderListing2 = new List<OrderListing2>();
            this.PickingOrderListing2 = new List<PickingOrderListing2>();
            this.Detail = new List<Detail>();
            this.PickingSerial = new List<PickingSerial>();
            // SerialListings and PickingSerial have the same element type but get separate
            // instances, so adding to one leaves the other unchanged.
            this.SerialListings = new List<PickingSerial>();
            this.SerialListing = new List<a_item_serial>();
            this.PackingSerial = new List<PackingSerial>();
            // Items, Item and OrderDetails are three independent lists of OrderDetails. Filling
            // one does not fill the others.
            this.Items = new List<OrderDetails>();
            this.Item = new List<OrderDetails>();
            this.OrderDetails = new List<OrderDetails>();
            this.PickingOrderDetails = new List<PickingOrderDetails>();
            this.PickingOrderItems = new List<PickingOrderDetails>();
            this.UOMSelection = new List<UOM>();
            this.PickingStockValidation = new List<PickingStockValidation>();
        }


        public List<a_order> OrderList { get; set; }
        public List<a_picking> PickingOrderList { get; set; }

        public List<OrderListing2> OrderListing2 { get; set; }
        public List<PickingOrderListing2> PickingOrderListing2 { get; set; }
        public List<PickingSerial> SerialListings { get; set; }
        public List<a_item_serial> SerialListing { get; set; }
        public List<OrderDetails> OrderDetails { get; set; }
        public List<PickingOrderDetails> PickingOrderDetails { get; set; }
        public List<PickingSerial> PickingSerial { get; set; }
        public List<PackingSerial> PackingSerial { get; set; }
        public List<Detail> Detail { get; set; }

        public List<OrderDetails> Items { get; set; }
        public List<OrderDetails> Item { get; set; }
        public List<PickingOrderDetails> PickingOrderItems { get; set; }
        public List<UOM> UOMSelection { get; set; }

        public List<PickingStockValidation> PickingStockValidation { get; set; }
        public bool EditMode { get; set; }
        public string SelectedSerials { get; set; }

        /// <summary>
        /// lastItemMasterId is an int while itemMasterId is a long, so copying from itemMasterId
        /// into it needs an explicit cast.
        /// </summary>
        public int lastItemMasterId { get; set; }
        public long lastItemUOMId { get; set; }

        /// <summary>
        /// A long is never null, so server-side [Required] cannot fail here. An OrderId that was
        /// never set simply arrives as 0.
        /// </summary>
        [Required(ErrorMessageResourceName = "a_order_RefNo_E2", ErrorMessageResourceType = typeof(Resources.Localization))]
        public long OrderId { get; set; }

        [Display(Name = "Picking ID")]
        public long PickingId { get; set; }

        /// <summary>
        /// On a string, [Required] rejects null, empty and whitespace-only input by default. Both
        /// the label and the message are resolved by key from Resources.Localization.
        /// </summary>
        [Display(Name = "a_order_DocType2", ResourceType = typeof(Resources.Localization))]
        [Required(ErrorMessageResourceName = "a_order_DocType_E1", ErrorMessageResourceType = typeof(Resources.Localization))]
        public string DocType { get; set; }

        /// <summary>
        /// MaxLength counts characters and skips null values. For example, an empty DocNo passes,
        /// while a 51-character one fails with the a_order_RefNo_E1 text.
        /// </summary>
        [Display(Name = "a_order_RefNo", ResourceType = typeof(Resources.Localization))]
        [MaxLength(50, ErrorMessageResourceName = "a_order_RefNo_E1", ErrorMessageResourceType = typeof(Resources.Localization))]
        public string DocNo { get; set; }


        [MaxLength(50, ErrorMessageResourceName = "a_picking_RefNo_E1", ErrorMessageResourceType = typeof(Resources.Localization))]
        public string PickingRefNo { get; set; }

        [Display(Name = "a_order_Remark", ResourceType = typeof(Resources.Localization))]
        [MaxLength(100, ErrorMessageResourceName = "a_order_Remark", ErrorMessageResourceType = typeof(Resources.Localization))]
        public string Remark { get; set; }

        [Display(Name = "a_item_master_Code", ResourceType = typeof(Resources.Localization))]
        public long itemMasterId { get; set; }
        public string itemMasterCode { get; set; }

        [Display(Name = "a_item_uom_Code", ResourceType = typeof(Resources.Localization))]
        [Required(ErrorMessageResourceName = "a_item_uom_Code_E1", ErrorMessageResourceType = typeof(Resources.Localization))]
        public long itemUOMId { get; set; }
        public string itemUOMCode { get; set; }

        public int LineNo { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }

        /// <summary>
        /// quantity and topick are ints, while OrderDetails.quantity is a decimal. Moving a decimal
        /// in needs an explicit cast, which truncates toward zero: 2.7m becomes 2.
        /// </summary>
        [Display(Name = "a_order_detail_Qty", ResourceType = typeof(Resources.Localization))]
        public int quantity { get; set; }
        public int topick { get; set; }
        public long OrderDetailId { get; set; }
        public SelectList OrderListing { get; set; }
        public SelectList ItemMasterListing { get; set; }
        public SelectList ItemUOMListing { get; set; }

        public string OrderRefNo { get; set; }

        public long itemSerialId { get; set; }
        [Display(Name = "Created Date")]
        public DateTime CreatedDate { get; set; }
        /// <summary>
        /// CustomerId is nullable, so "no customer" is represented by null rather than 0.
        /// CustomerCode carries the code text next to the id.
        /// </summary>
        [Display(Name = "a_customer_Code", ResourceType = typeof(Resources.Localization))]
        public int? CustomerId { get; set; }
        public string CustomerCode { get; set; }

        public bool EnableOrderStockValidation { get; set; }
        public bool EnableOrderStockBlock { get; set; }
        /// <summary>
        /// Both thresholds are decimal. Neither is tied to the other or to OrderListing2's double
        /// copy by any logic in this class.
        /// </summary>
        public decimal OrderCancelThreshold { get; set; }
        public decimal TOrderCancelThreshold { get; set; }

        public bool IsClosed { get; set; }
        public bool IsIssuedDO { get; set; }

        public decimal Stockbalance { get; set; }

        /// <summary>
        /// Unlike most labels here, the Unit Price label is a literal string, not a resource key.
        /// EnableUnitPrice, AllowViewPrice and AllowPriceEdit are three separate flags, and none of
        /// them implies the others.
        /// </summary>
        [Display(Name = "Unit Price")]
        public decimal UnitPrice { get; set; }
        public bool EnableUnitPrice { get; set; }
        public bool AllowViewPrice { get; set; }

        public bool AllowPriceEdit { get; set; }

        public bool EnableUomConversion { get; set; }

        public int ReservationOrderCount { get; set; }
        public int PickingOrderCount { get; set; }

        public bool EnableWavePicking { get; set; }
    }


    /// <summary>
    /// Listing row for orders. Its dates are pre-formatted strings, and the three ButtonHide flags
    /// let each row tell a view which actions to leave out. OrderCancelThreshold exists both as a
    /// decimal and as a separate double property, so each must be set on its own. Converting
    /// decimal to double can lose digits.
    /// </summary>
    public class OrderListing2
    {
        public long OrderId { get; set; }
        public string RefNo { get; set; }
        public string DocType { get; set; }
        public string CustomerCode { get; set; }
        public string Remark { get; set; }
        public string CreatedDate { get; set; }
        public string CreatedBy { get; set; }
        public string status { get; set; }
        public bool isCancelled { get; set; }
        public bool isIssue { get; set; }
        public bool isClosed { get; set; }
        public bool IsIssuedDO { get; set; }
        public bool IsPicked { get; set; }
        public decimal OrderCancelThreshold { get; set; }
        public double OrderCancelThresholdDouble { get; set; }
        public double different { get; set; }
        public bool EditButtonHide { get; set; }
        public bool CloseButtonHide { get; set; }
        public bool CancelButtonHide { get; set; }
    }


    /// <summary>
    /// Listing row for picking orders. PickingOrderId is the row's own key and OrderId points to
    /// the parent order. It has the same hide flags as OrderListing2, plus two for the serial
    /// actions.
    /// </summary>
    public class PickingOrderListing2
    {
        public long PickingOrderId { get; set; }
        public long OrderId { get; set; }
        public string RefNo { get; set; }
        public string PickingOrderNumber { get; set; }

        public string CustomerCode { get; set; }
        public string Remark { get; set; }
        public string CreatedDate { get; set; }
        public string CreatedBy { get; set; }
        public string status { get; set; }
        public bool isCancelled { get; set; }
        public bool isIssue { get; set; }
        public bool isClosed { get; set; }
        public bool IsIssuedDO { get; set; }
        public bool IsPicked { get; set; }
        public bool EditButtonHide { get; set; }
        public bool CloseButtonHide { get; set; }
        public bool CancelButtonHide { get; set; }
        public bool UnpickSerialButtonHide { get; set; }
        public bool GenerateSerialButtonHide { get; set; }
    }

    /// <summary>
    /// One order line. OrderDetailId is nullable, so a line may exist without an id. Its ids are
    /// ints, whereas PickingOrderDetails uses longs. RemainingQuantity, PickedQuantity and
    /// ReservedQuantity are stored values, not derived ones.
    /// </summary>
    public class OrderDetails
    {

        public int? OrderDetailId { get; set; }
        public int itemMasterId { get; set; }
        public int itemUomId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public string UOM { get; set; }
        public decimal quantity { get; set; }
        public int LineNo { get; set; }
        public int topick { get; set; }
        public string remarks { get; set; }
        public decimal RemainingQuantity { get; set; }

        public decimal PickedQuantity { get; set; }
        public decimal ReservedQuantity { get; set; }
        public decimal unitprice { get; set; }
        public string Article { get; set; }
    }

    /// <summary>
    /// Order line as a read-out. The ordered, picked, issued, issued-DO and remaining quantities
    /// are independent properties, and nothing here keeps RemainingQuantity in step with the
    /// others.
    /// </summary>
    public class Detail
    {
        public long OrderDetailId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public string UOM { get; set; }
        public decimal OrderedQuantity { get; set; }
        public decimal PickedQuantity { get; set; }
        public decimal IssuedQuantity { get; set; }
        public decimal IssuedDOQuantity { get; set; }
        public decimal RemainingQuantity { get; set; }
        public decimal UnitPrice { get; set; }
        public int LineNo { get; set; }
        public string Batch { get; set; }
    }


    /// <summary>
    /// One picking line. OrderDetailId ties it back to its order line. The quantity, pick,
    /// remaining, picked and selected-serial amounts are all kept as separate decimals.
    /// </summary>
    public class PickingOrderDetails
    {

        public long PickingDetailId { get; set; }
        public long ItemMasterId { get; set; }
        public long ItemUomId { get; set; }
        public long OrderDetailId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public string UOM { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal quantity { get; set; }
        public int LineNo { get; set; }
        public decimal Pickquantity { get; set; }
        public decimal Remainingquantity { get; set; }
        public decimal Pickedquantity { get; set; }
        public decimal SelectedSerialQuantity { get; set; }
        public string Article { get; set; }
    }

    /// <summary>
    /// One serial on a picking line. PickingDetailId links it to its PickingOrderDetails row. Qty
    /// and UOM hold the amount in the line's unit, while Base_qty and Base_UOM hold a second pair
    /// that is set independently.
    /// </summary>
    public class PickingSerial
    {
        public long PickingSerialId { get; set; }
        public long PickingDetailId { get; set; }
        public long ItemSerialId { get; set; }
        public int? ItemMasterId { get; set; }
        public int? ItemUOMId { get; set; }
        public string Serial { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public string UOM { get; set; }
        public string Status { get; set; }
        public decimal Qty { get; set; }
        public decimal UnitPrice { get; set; }
        public bool Checked { get; set; }
        public string Base_UOM { get; set; }
        public decimal Base_qty { get; set; }
        public string Article { get; set; }
    }

    /// <summary>
    /// TotalPackages is a decimal, so a fractional package count can be stored.
    /// </summary>
    public class PackingSerial
    {
        public long PackingId { get; set; }
        public string Packingserial { get; set; }
        public decimal TotalPackages { get; set; }
    }

    /// <summary>
    /// One message tied to a row number. IsWarning lets warnings and errors share one list and
    /// still be told apart.
    /// </summary>
    public class ErrorListing
    {
        public int Row { get; set; }
        public string Msg { get; set; }
        public bool IsWarning { get; set; }
    }

    /// <summary>
    /// Each option carries its ItemMasterId, so one list holding units for many items can be
    /// filtered down to a single item.
    /// </summary>
    public class UOM
    {
        public long ItemMasterId { get; set; }
        public long ItemUOMId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// Per-line result of a stock check. The requested amount and the balance are stored next to
    /// the two outcome flags, and IsEnoughStock and IsBlock are set independently of each other.
    /// </summary>
    public class PickingStockValidation
    {
        public int LineNo { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public string UOM { get; set; }
        public decimal InputQty { get; set; }
        public decimal StockBalance { get; set; }
        public bool IsEnoughStock { get; set; }
        public bool IsBlock { get; set; }
    }

    /// <summary>
    /// Header values for a reservation, each paired with an _Edited flag marking whether it
    /// changed. Unlike PickingModel, CustomerId here is a non-nullable int, so an absent customer
    /// reads as 0.
    /// </summary>
    public class ReservationJson
    {
        /// <summary>
        /// Pre-creates ReservationDetail, so a new instance has an empty line list rather than
        /// null.
        /// </summary>
        public ReservationJson()
        {
            this.ReservationDetail = new List<ReservationDetailJson>();
        }

        public string RefNo { get; set; }
        public bool RefNo_Edited { get; set; }

        public int CustomerId { get; set; }
        public string Customer { get; set; }
        public bool Customer_Edited { get; set; }

        public string Remark { get; set; }
        public bool Remark_Edited { get; set; }

        public string DocType { get; set; }
        public bool DocType_Edited { get; set; }

        public List<ReservationDetailJson> ReservationDetail { get; set; }
    }

    /// <summary>
    /// One reservation line. Each quantity has its own _Edited flag, LineDeleted marks a removed
    /// line, and AnyEdited is a line-level flag set independently of the per-field ones.
    /// </summary>
    public class ReservationDetailJson
    {
        public ReservationDetailJson()
        {
            LineDeleted = false;
            AnyEdited = false;
        }

        public bool LineDeleted { get; set; }
        public bool AnyEdited { get; set; }

        public int ItemMasterId { get; set; }
        public string Code { get; set; }
        public bool Code_Edited { get; set; }

        public string Description { get; set; }
        public bool Description_Edited { get; set; }

        public int? ItemUomId { get; set; }
        public string ItemUOM { get; set; }
        public bool ItemUOM_Edited { get; set; }

        public decimal OrderQty { get; set; }
        public bool OrderQty_Edited { get; set; }

        public decimal PickedQty { get; set; }
        public bool PickedQty_Edited { get; set; }

        public decimal IssuedDOQty { get; set; }
        public bool IssuedDOQty_Edited { get; set; }

        public decimal IssuanceQty { get; set; }
        public bool IssuanceQty_Edited { get; set; }

        public decimal RemainingIssuanceQty { get; set; }
        public bool RemainingIssuanceQty_Edited { get; set; }
    }

    /// <summary>
    /// Picking header with the same change-flag pattern. OrderId and OrderNo share the single
    /// Order_Edited flag.
    /// </summary>
    public class PickingJson
    {
        public PickingJson()
        {
            this.PickingDetail = new List<PickingDetailJson>();
        }

        public string RefNo { get; set; }
        public bool RefNo_Edited { get; set; }

        public long OrderId { get; set; }
        public string OrderNo { get; set; }
        public bool Order_Edited { get; set; }

        public List<PickingDetailJson> PickingDetail { get; set; }
    }

    /// <summary>
    /// Same per-line flag layout as ReservationDetailJson, but it tracks ToPickQty and PickedQty
    /// instead of the issuance figures.
    /// </summary>
    public class PickingDetailJson
    {
        public PickingDetailJson()
        {
            LineDeleted = false;
            AnyEdited = false;
        }

        public bool LineDeleted { get; set; }
        public bool AnyEdited { get; set; }

        public int ItemMasterId { get; set; }
        public string Code { get; set; }
        public bool Code_Edited { get; set; }

        public string Description { get; set; }
        public bool Description_Edited { get; set; }

        public int? ItemUomId { get; set; }
        public string ItemUOM { get; set; }
        public bool ItemUOM_Edited { get; set; }

        public decimal OrderQty { get; set; }
        public bool OrderQty_Edited { get; set; }

        public decimal ToPickQty { get; set; }
        public bool ToPickQty_Edited { get; set; }

        public decimal PickedQty { get; set; }
        public bool PickedQty_Edited { get; set; }
    }
}

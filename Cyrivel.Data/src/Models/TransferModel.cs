/*
 * Backs transfer order screens. TransferModel holds the form fields for the order line being
 * entered (item, UOM, quantity, document number, remark, destination warehouse), three SelectList
 * sources for dropdowns, and lists of orders, picking orders, details, serials and stock checks.
 * The constructor creates every list, while the SelectList properties stay null until assigned.
 * The remaining classes are flat row shapes for order and picking listings, order and picking
 * details, serial picking, packing and per-line stock validation, with dates and users mostly held
 * as strings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Models
{
    public class TransferModel
    {
        /// <summary>
        /// Creates all fifteen list properties, so none is null. Items, Item and
        /// TransferOrderDetails each get their own List&lt;OrderDetails&gt;, so adding to one
        /// leaves the other two unchanged.
        /// </summary>
        public TransferModel()
        {
            OrderList = new List<a_order>();
            PickingOrderList = new List<a_picking>();
            OrderListing3 = new List<OrderListing3>();
            PickingOrderListing3 = new List<PickingOrderListing3>();
            TransferDetail = new List<TransferDetail>();
            TransferSerialListings = new List<PickingSerial>();
            TransferPickingSerial = new List<TransferPickingSerial>();
            TransferSerialListing = new List<a_item_serial>();
            TransferPackingSerial = new List<PackingSerial>();
            Items = new List<OrderDetails>();
            Item = new List<OrderDetails>();
            TransferOrderDetails = new List<OrderDetails>();
            TransferPickingOrderDetails = new List<PickingOrderDetails>();
            TransferPickingOrderItems = new List<TransferPickingOrderDetails>();
            TransferStockValidation = new List<TransferStockValidation>();

        }
        public List<a_order> OrderList { get; set; }
        public List<a_picking> PickingOrderList { get; set; }
        public List<OrderListing3> OrderListing3 { get; set; }
        public List<PickingOrderListing3> PickingOrderListing3 { get; set; }
        public List<a_item_serial> TransferSerialListing { get; set; }
        public List<PickingSerial> TransferSerialListings { get; set; }
        public List<OrderDetails> TransferOrderDetails { get; set; }
        public List<PickingOrderDetails> TransferPickingOrderDetails { get; set; }
        public List<TransferPickingSerial> TransferPickingSerial { get; set; }
        public List<PackingSerial> TransferPackingSerial { get; set; }
        public List<TransferDetail> TransferDetail { get; set; }
        public List<OrderDetails> Items { get; set; }
        public List<OrderDetails> Item { get; set; }
        public List<TransferPickingOrderDetails> TransferPickingOrderItems { get; set; }
        public List<TransferStockValidation> TransferStockValidation { get; set; }
        public bool EditMode { get; set; }
        [Display(Name = "Order ID")]
        public long OrderId { get; set; }
        [Display(Name = "Picking ID")]
        public long PickingId { get; set; }
        /// <summary>
        /// DocType is required, so a post without it fails validation with the message shown. Its
        /// content is not limited to a fixed set of values here.
        /// </summary>
        [Display(Name = "Create picking order automatically?")]
        [Required(ErrorMessage = "* Please enter doc type.")]
        public string DocType { get; set; }
        /// <summary>
        /// DocNo is optional but capped at 50 characters; Remark below is capped at 100.
        /// </summary>
        [Display(Name = "Document Number")]
        [MaxLength(50, ErrorMessage = "* Document No cannot be more than 50 chars.")]
        public string DocNo { get; set; }
        [Display(Name = "Remarks")]
        [MaxLength(100, ErrorMessage = "* Remarks cannot be more than 100 chars.")]
        public string Remark { get; set; }
        [Display(Name = "SKU")]
        public long itemMasterId { get; set; }
        public string itemMasterCode { get; set; }
        [Display(Name = "UOM")]
        [Required(ErrorMessage = "* Please select UOM.")]
        public long itemUOMId { get; set; }
        public int LineNo { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// quantity is an int on this form model, while the detail, picking and validation rows use
        /// decimal, so only whole quantities can be entered through this field.
        /// </summary>
        [Display(Name = "Quantity")]
        public int quantity { get; set; }
        public int topick { get; set; }
        public long OrderDetailId { get; set; }
        /// <summary>
        /// Dropdown sources for orders, items and UOMs. Unlike the list properties, these are not
        /// created in the constructor and are null on a new model.
        /// </summary>
        public SelectList OrderListing { get; set; }
        public SelectList ItemMasterListing { get; set; }
        public SelectList ItemUOMListing { get; set; }
        public string OrderRefNo { get; set; }
        public long itemSerialId { get; set; }
        public string RejectReason { get; set; }
        /// <summary>
        /// The id and the name both take their label from the a_warehouse_Destination key in
        /// Resources.Localization, so the caption follows the current culture's resource text.
        /// </summary>
        [Display(Name = "a_warehouse_Destination", ResourceType = typeof(Resources.Localization))]
        public int? DestinationWarehouseId { get; set; }
        [Display(Name = "a_warehouse_Destination", ResourceType = typeof(Resources.Localization))]
        public string DestinationWarehouse { get; set; }
        [Display(Name = "Created Date")]
        public DateTime CreatedDate { get; set; }
        /// <summary>
        /// Two independent switches, one for stock validation and one for stock blocking, both
        /// false on a new model.
        /// </summary>
        public bool EnableTOrderStockValidation { get; set; }
        public bool EnableTOrderStockBlock { get; set; }
        /// <summary>
        /// A single string, so several chosen serials travel as one value whose format is decided
        /// by the code that fills and reads it.
        /// </summary>
        public string SelectedSerials { get; set; }
        /// <summary>
        /// lastItemMasterId is an int while itemMasterId is a long, so assigning itemMasterId to
        /// lastItemMasterId needs an explicit cast. The other direction widens implicitly.
        /// </summary>
        public int lastItemMasterId { get; set; }
        public long lastItemUOMId { get; set; }
        public bool IsClosed { get; set; }
        public bool IsIssuedDO { get; set; }
        /// <summary>
        /// A decimal balance; the int quantity widens implicitly when the two are compared.
        /// </summary>
        public decimal Stockbalance { get; set; }
        public bool EnableUomConversion { get; set; }
        public int TransferOrderCount { get; set; }
        public int PickingOrderCount { get; set; }
        public string BatchNo { get; set; }
    }
    /// <summary>
    /// Order listing row: a status text plus separate flags for cancelled, approved, closed,
    /// rejected, issued, delivery-issued, picked and any active picking, all false by default.
    /// </summary>
    public class OrderListing3
    {
        public long OrderId { get; set; }
        public string RefNo { get; set; }
        public string DocType { get; set; }
        public string DestinationWarehouse { get; set; }
        public string Remark { get; set; }
        public string RejectRemark { get; set; }
        public string CreatedDate { get; set; }
        public string CreatedBy { get; set; }
        public string status { get; set; }
        public bool isCancelled { get; set; }
        public bool isApprove { get; set; }
        public bool isClosed { get; set; }
        public bool IsRejected { get; set; }
        public bool IsIssued { get; set; }
        public bool IsIssuedDO { get; set; }
        public bool IsPicked { get; set; }
        public bool IsAnyPickingActive { get; set; }
    }
    /// <summary>
    /// Picking-order listing row that is tied to its order by OrderId and shown by both RefNo and
    /// PickingOrderNumber.
    /// </summary>
    public class PickingOrderListing3
    {
        public long PickingOrderId { get; set; }
        public long OrderId { get; set; }
        public string RefNo { get; set; }
        public string PickingOrderNumber { get; set; }
        public string DestinationWarehouse { get; set; }
        public string Remark { get; set; }
        public string CreatedDate { get; set; }
        public string CreatedBy { get; set; }
        public string status { get; set; }
        public bool isCancelled { get; set; }
        public bool isIssue { get; set; }
        public bool isClosed { get; set; }
        public bool IsIssuedDO { get; set; }
        public bool IsPicked { get; set; }
    }
    /// <summary>
    /// OrderDetailId is a nullable int here, but on TransferDetail and TransferPickingOrderDetails
    /// it is a non-nullable long that defaults to 0. So this row can hold no id at all, and copying
    /// a long id into it needs a cast.
    /// </summary>
    public class TransferOrderDetails
    {
        public int? OrderDetailId { get; set; }
        public long OrderId { get; set; }
        public int itemMasterId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public decimal quantity { get; set; }
        public int LineNo { get; set; }
        public int topick { get; set; }
        public string remarks { get; set; }
        /// <summary>
        /// Remaining, picked and reserved quantities are plain fields. None of them is computed
        /// from quantity in this class.
        /// </summary>
        public decimal RemainingQuantity { get; set; }
        public decimal PickedQuantity { get; set; }
        public decimal ReservedQuantity { get; set; }
    }
    /// <summary>
    /// Per-line summary across stages: ordered, picked, issued and delivery-issued quantities
    /// together with the remaining amount, all as decimal.
    /// </summary>
    public class TransferDetail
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
        public int LineNo { get; set; }
    }
    /// <summary>
    /// Picking detail row that carries the item, UOM and order-line ids. Besides quantity it has
    /// three separate quantities: Pickquantity, Remainingquantity and Pickedquantity.
    /// </summary>
    public class TransferPickingOrderDetails
    {
        public long PickingDetailId { get; set; }
        public long ItemMasterId { get; set; }
        public long ItemUomId { get; set; }
        public long OrderDetailId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public string UOM { get; set; }
        public decimal quantity { get; set; }
        public int LineNo { get; set; }
        public decimal Pickquantity { get; set; }
        public decimal Remainingquantity { get; set; }
        public decimal Pickedquantity { get; set; }
        public string CreatedDate { get; set; }
    }
    /// <summary>
    /// One serial row in picking. ItemMasterId is a nullable int, while the serial and detail ids
    /// are longs; Checked defaults to false.
    /// </summary>
    public class TransferPickingSerial
    {
        public long PickingSerialId { get; set; }
        public long PickingDetailId { get; set; }
        public long ItemSerialId { get; set; }
        public int? ItemMasterId { get; set; }
        public string Serial { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public string UOM { get; set; }
        public string Status { get; set; }
        public decimal Qty { get; set; }
        public bool Checked { get; set; }
        public string Date { get; set; }
    }
    /// <summary>
    /// Packing row that holds a packing serial as text and TotalPackages as a decimal.
    /// </summary>
    public class TransferPackingSerial
    {
        public long PackingId { get; set; }
        public string Packingserial { get; set; }
        public decimal TotalPackages { get; set; }
    }
    /// <summary>
    /// Stock check result for one line. IsEnoughStock and IsBlock are stored, not computed. For
    /// example, InputQty 2 against StockBalance 3 still reads IsEnoughStock false until the code
    /// filling the row sets it.
    /// </summary>
    public class TransferStockValidation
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

}

/*
 * Carries issuance data for orders, picking orders and delivery orders between controllers and
 * views. IssuanceModel holds both entity lists and flattened row types for tables and printing,
 * all created empty in its constructor so views can enumerate them. Row types expose status and
 * button-hide flags as booleans that views read directly. DeliveryJson and DeliveryDetailJson
 * describe a delivery document with an _Edited flag beside each editable value, so a consumer can
 * tell changed fields from unchanged ones.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Cyrivel.Data.Model;
using System.Web;

namespace Cyrivel.Data.Models
{
    public class IssuanceModel
    {
        public IssuanceModel()
        {
            // Ten lists are created here; removing one of these lines leaves that property null,
            // and any view looping over it throws.
            this.IssuanceList = new List<a_order>();
            this.PickingOrderList = new List<a_picking>();
            this.DeliveryOrderList = new List<a_delivery_order>();
            this.IssuanceListing = new List<IssuanceOrderList>();
            this.DeliveryOrderIndexList = new List<DeliveryOrderIndexList>();
            this.PickingDetail = new List<PickingDetail>();
            this.PickingOrder = new List<PickingOrder>();
            this.PickedSerialListing = new List<PickedSerial>();
            this.PrintListing = new List<PrintList>();
            this.SerialListing = new List<a_picking_serial>();
        }

        public List<a_order> IssuanceList { get; set; }
        public List<a_picking> PickingOrderList { get; set; }
        public List<a_delivery_order> DeliveryOrderList { get; set; }
        public List<IssuanceOrderList> IssuanceListing { get; set; }


        public List<DeliveryOrderIndexList> DeliveryOrderIndexList { get; set; }
        public List<PickingDetail> PickingDetail { get; set; }
        public List<PickingOrder> PickingOrder { get; set; }
        public List<PickedSerial> PickedSerialListing { get; set; }
        public List<PrintList> PrintListing { get; set; }
        public List<a_picking_serial> SerialListing { get; set; }




        [Display(Name = "Order ID")]
        public long OrderId { get; set; }

        /// <summary>
        /// PickingId and PickingOrderId share the label "Picking Order ID" but are separate
        /// properties with no link between them in this class.
        /// </summary>
        [Display(Name = "Picking Order ID")]
        public long PickingId { get; set; }

        [Display(Name = "Picking Order ID")]
        public long PickingOrderId { get; set; }

        /// <summary>
        /// Required rejects null, empty or whitespace text with its default message. MaxLength caps
        /// the value at 50, so a 51-character number fails with the custom message.
        /// </summary>
        [Display(Name = "Document Number: ")]
        [Required]
        [MaxLength(50, ErrorMessage = "* Document No cannot be more than 50 chars.")]
        public string RefNo { get; set; }

        /// <summary>
        /// Validated like RefNo, so a posted model missing either number is invalid.
        /// </summary>
        [Display(Name = "Delivery Order Number: ")]
        [Required]
        [MaxLength(50, ErrorMessage = "* Delivery Order Number cannot be more than 50 chars.")]
        public string DeliveryRefNo { get; set; }
        /// <summary>
        /// Nullable, unlike the long DeliveryOrderId in the row types, so the model can carry no
        /// delivery order id.
        /// </summary>
        public Nullable<long> DeliveryOrderId { get; set; }


        public int TotalPage { get; set; }
        public string ShipmentOrder { get; set; }
        public bool EnablePOD { get; set; }
        /// <summary>
        /// Dates here are preformatted strings, so their format is fixed by whatever fills them.
        /// </summary>
        public string DeliveredDate { get; set; }
        public string DeliveredBy { get; set; }
        public string Company { get; set; }
        public string WarehouseAddressLine1 { get; set; }
        public string WarehouseAddressLine2 { get; set; }
        public string WarehouseAddressLine3 { get; set; }
        public string Customer { get; set; }
        public string CustomerAddressLine1 { get; set; }
        public string CustomerAddressLine2 { get; set; }
        public string CustomerAddressLine3 { get; set; }

        public string OrderDate { get; set; }
        /// <summary>
        /// Stored counts, separate from the list lengths; nothing here ties IssuanceCount to
        /// IssuanceListing.Count.
        /// </summary>
        public int IssuanceCount { get; set; }
        public int DeliveryOrderCount { get; set; }

    
    }

    public class PickingDetail
    {
        public long PickingOrderId { get; set; }
        public long DeliveryOrderId { get; set; }
        public long ItemMasterId { get; set; }
        public long PickingDetailId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public string UOM { get; set; }
        public string Remark { get; set; }
        /// <summary>
        /// Four stored decimal quantities; nothing in this class derives RemainingIssuedDOQuantity
        /// from the others.
        /// </summary>
        public decimal PickingQuantity { get; set; }
        public decimal PickedQuantity { get; set; }
        public decimal IssuedDOQuantity { get; set; }
        public decimal RemainingIssuedDOQuantity { get; set; }

    }

    public class IssuanceOrderList
    {
        public long OrderId { get; set; }

        public string RefNo { get; set; }

        public string status { get; set; }

        public bool isCancelled { get; set; }
        public bool isClosed { get; set; }
        public bool IsIssued { get; set; }
        public bool IsIssuedDO { get; set; }
        /// <summary>
        /// A flag set to true hides the button, so a default row with every flag false shows all of
        /// its buttons.
        /// </summary>
        public bool GenerateDOButtonHide { get; set; }

    }

    public class DeliveryOrderIndexList
    {
        public long DeliveryOrderId { get; set; }
        public long OrderId { get; set; }

        public string DeliveryOrderNumber { get; set; }

        public string RefNo { get; set; }

        public string CreatedDate { get; set; }

        public string CreatedBy { get; set; }

        public string CompleteDate { get; set; }

        public string CompleteBy { get; set; }

        public string DeliveredDate { get; set; }

        public string DeliveredBy { get; set; }

        public string status { get; set; }

        public bool isCancelled { get; set; }
        public bool IsIssued { get; set; }
        public bool EnablePOD { get; set; }
        public bool PrintButtonHide { get; set; }
        public bool CancelButtonHide { get; set; }
        public bool CancelIssuanceButtonHide { get; set; }
        public bool DeliveryProofButtonHide { get; set; }

    }

    public class PickingOrder
    {
        /// <summary>
        /// Number is an int separate from PickingId; Checked is a per-row selection flag that is
        /// false by default.
        /// </summary>
        public int Number { get; set; }

        public long PickingId { get; set; }

        public long DeliveryOrderId { get; set; }

        public string PickingOrderNumber { get; set; }

        public string Status { get; set; }

        public bool Checked { get; set; }

    }

    public class PickedSerial
    {
        public long PickingSerialId { get; set; }

        public long PickingDetailId { get; set; }

        public string Serial { get; set; }

        public string SKU { get; set; }

        public string Description { get; set; }

        public string ItemUom { get; set; }

        public decimal Qty { get; set; }

        public bool Checked { get; set; }
        public string BatchNo { get; set; }                       
        public string ReservedString { get; set; }
    }

    public class PrintList
    {
        /// <summary>
        /// The item list is created here, so a page with no items renders as empty; PageNo is not
        /// set and starts at 0.
        /// </summary>
        public PrintList()
        {
            this.DeliveryOrderPrint = new List<Printing>();
        }
        public int PageNo { get; set; }
        public List<Printing> DeliveryOrderPrint { get; set; }
    }

    public class Printing
    {
        public string SKU { get; set; }
        public string Description { get; set; }
        public decimal DeliveredQuantity { get; set; }
    }

    public class DeliveryJson
    {
        public DeliveryJson()
        {
            this.DeliveryDetail = new List<DeliveryDetailJson>();
        }

        public string RefNo { get; set; }
        /// <summary>
        /// Each _Edited flag pairs with the value before it; OrderId has no flag, so its changes
        /// are not tracked.
        /// </summary>
        public bool RefNo_Edited { get; set; }
        public long OrderId { get; set; }
        public string OrderNo { get; set; }
        public bool OrderNo_Edited { get; set; }
        public string DocType { get; set; }
        public bool DocType_Edited { get; set; }

        public List<DeliveryDetailJson> DeliveryDetail { get; set; }
    }

    public class DeliveryDetailJson
    {
        public DeliveryDetailJson()
        {
            LineDeleted = false;
            AnyEdited = false;
        }

        /// <summary>
        /// LineDeleted marks a removed line. Nothing in this class computes AnyEdited from the
        /// per-field flags, so it holds only what is assigned to it.
        /// </summary>
        public bool LineDeleted { get; set; }
        public bool AnyEdited { get; set; }

        public int ItemMasterId { get; set; }
        public string Code { get; set; }
        public bool Code_Edited { get; set; }
        public string Description { get; set; }
        public bool Description_Edited { get; set; }
        /// <summary>
        /// ItemUomId is nullable while ItemMasterId is not, so a line can lack a unit id but always
        /// has an item id, which is 0 when unset.
        /// </summary>
        public int? ItemUomId { get; set; }
        public string ItemUOM { get; set; }
        public bool ItemUOM_Edited { get; set; }
        public decimal Qty { get; set; }
        public bool Qty_Edited { get; set; }
    }
}

/*
 * Backs transfer issuance screens. TransferIssuanceModel gathers entity-model rows (orders,
 * pickings, delivery orders and picking serials), the flat listing rows built for display, and the
 * document and delivery-order numbers entered when issuing. The constructor creates every list, so
 * views can enumerate them immediately. TransferPrintList groups TransferPrinting lines under a
 * page number for printing. The other classes are row shapes whose dates and users are held as
 * strings.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Models
{
    public class TransferIssuanceModel
    {
        /// <summary>
        /// Creates all nine list properties, so none starts null. Scalar fields keep their
        /// defaults, for example OrderId 0, DeliveryOrderId null and EnablePOD false.
        /// </summary>
        public TransferIssuanceModel()
        {
            IssuanceList = new List<a_order>();
            PickingOrderList = new List<a_picking>();
            IssuanceListing = new List<IssuanceListing>();
            DeliveryOrderListing = new List<DeliveryOrderListing>();
            DeliveryOrderList = new List<a_delivery_order>();
            TransferPickingDetail = new List<PickingDetail>();
            TransferPickingOrder = new List<PickingOrder>();
            TransferPrintListing = new List<TransferPrintList>();
            TransferSerialListing = new List<a_picking_serial>();
        }
        public List<a_order> IssuanceList { get; set; }
        public List<IssuanceListing> IssuanceListing { get; set; }
        public List<DeliveryOrderListing> DeliveryOrderListing { get; set; }
        public List<a_picking> PickingOrderList { get; set; }
        public List<a_delivery_order> DeliveryOrderList { get; set; }
        /// <summary>
        /// These lists are typed with PickingDetail and PickingOrder, not with the
        /// TransferPickingDetail and TransferPickingOrder classes declared below, so rows added
        /// here must be of those types.
        /// </summary>
        public List<PickingDetail> TransferPickingDetail { get; set; }
        public List<PickingOrder> TransferPickingOrder { get; set; }
        public List<TransferPrintList> TransferPrintListing { get; set; }
        public List<a_picking_serial> TransferSerialListing { get; set; }
        [Display(Name = "Order ID")]
        public long OrderId { get; set; }
        [Display(Name = "Picking Order ID")]
        public long PickingId { get; set; }
        [Display(Name = "Picking Order ID")]
        public long PickingOrderId { get; set; }
        /// <summary>
        /// Both RefNo and DeliveryRefNo are Required, so a post bound to this model must supply
        /// both or validation fails. An empty value fails Required, and a 51-character value fails
        /// MaxLength with the message shown.
        /// </summary>
        [Display(Name = "Document Number: ")]
        [Required]
        [MaxLength(50, ErrorMessage = "* Document No cannot be more than 50 chars.")]
        public string RefNo { get; set; }
        [Display(Name = "Delivery Order Number: ")]
        [Required]
        [MaxLength(50, ErrorMessage = "* Delivery Order Number cannot be more than 50 chars.")]
        public string DeliveryRefNo { get; set; }
        public bool CompletePicked { get; set; }
        public int TotalPage { get; set; }
        public string ShipmentOrder { get; set; }
        /// <summary>
        /// Nullable, so a model with no delivery order id reads null rather than 0.
        /// </summary>
        public long? DeliveryOrderId { get; set; }
        public bool EnablePOD { get; set; }
        /// <summary>
        /// The delivered date and the deliverer are held as display text, not as a DateTime and a
        /// user id.
        /// </summary>
        public string DeliveredDate { get; set; }
        public string DeliveredBy { get; set; }
        public bool EnableInterWarehouseIssuance { get; set; }
        public bool EnableCancelIssuance { get; set; }
        /// <summary>
        /// Plain counters that default to 0 and are separate from the lengths of the lists above,
        /// so whoever fills the model sets them.
        /// </summary>
        public int IssuanceCount { get; set; }
        public int DeliveryOrderCount { get; set; }

    }

    public class TransferPickingDetail
    {
        public long PickingOrderId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public decimal PickingQuantity { get; set; }
    }

    /// <summary>
    /// Listing row for an issuance order. The status text and the bool flags are separate fields,
    /// and nothing here keeps them in agreement.
    /// </summary>
    public class IssuanceListing
    {
        public long OrderId { get; set; }
        public string RefNo { get; set; }
        public string status { get; set; }
        public bool isCancelled { get; set; }
        public bool isClosed { get; set; }
        public bool IsIssued { get; set; }
        public bool IsIssuedDO { get; set; }
    }
    /// <summary>
    /// Delivery-order listing row that points back to its order through OrderId. The created,
    /// completed and delivered dates and users are all strings prepared for display.
    /// </summary>
    public class DeliveryOrderListing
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
    }
    public class TransferPickingOrder
    {
        public long PickingId { get; set; }
        public string PickingOrderNumber { get; set; }
        public string Status { get; set; }
    }

    /// <summary>
    /// One printed page: PageNo plus the TransferPrinting lines on that page. The constructor
    /// starts the line list empty, so a page can be filled with Add straight after creation.
    /// </summary>
    public class TransferPrintList
    {
        public TransferPrintList()
        {
            TransferDeliveryOrderPrint = new List<TransferPrinting>();
        }
        public int PageNo { get; set; }
        public List<TransferPrinting> TransferDeliveryOrderPrint { get; set; }
    }
    /// <summary>
    /// One printed line. DeliveredQuantity is decimal, so a fractional quantity such as 2.5 is kept
    /// exactly as stored.
    /// </summary>
    public class TransferPrinting
    {
        public string SKU { get; set; }
        public string Description { get; set; }
        public decimal DeliveredQuantity { get; set; }
    }
}

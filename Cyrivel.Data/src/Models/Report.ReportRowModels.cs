/*
 * Declares property-only row types for receiving, picking, reservation, issuance, movement, aging
 * and turnover data, with no cross-field rules. Most document types come at up to three depths: a
 * header type with totals, a detailed type per line and a serial type per serial. Completed-step
 * dates are mostly nullable DateTime with a matching bool flag, and nothing keeps a flag and its
 * date in agreement. ReportWebFormsModel is the only type with a constructor or a library
 * dependency: it collects the data sources and parameters for a Microsoft.Reporting.WebForms
 * report.
 */
using System;
using System.Collections.Generic;

namespace Cyrivel.Data.Models
{
    /// <summary>
    /// One type holds header fields, four quantity totals, a list of item ids and single-item
    /// fields side by side. A given instance may fill only some of them, and unfilled ones keep
    /// their defaults.
    /// </summary>
    public class ReceivingReport
    {
        public string DeliveryRefNo { get; set; }
        public string ReceivingRefNo { get; set; }
        public string DocType { get; set; }
        public string Remark { get; set; }
        public string WarehouseCode { get; set; }
        public string VendorCode { get; set; }
        /// <summary>
        /// CreatedDate is a required DateTime, while each later step's date is nullable. Null
        /// therefore means the step has no date, whereas an unset CreatedDate shows
        /// DateTime.MinValue.
        /// </summary>
        public DateTime CreatedDate { get; set; }
        public string CreatedBy { get; set; }
        public DateTime? GeneratedDate { get; set; }
        public string GeneratedBy { get; set; }
        public DateTime? ReceivedDate { get; set; }
        public string ReceivedBy { get; set; }
        public DateTime? PutawayDate { get; set; }
        public string PutawayBy { get; set; }
        public DateTime? ClosedDate { get; set; }
        public string ClosedBy { get; set; }
        public DateTime? CancelledDate { get; set; }
        public string CancelledBy { get; set; }
        /// <summary>
        /// These flags are independent bools. For example, IsReceived can be true while
        /// ReceivedDate is still null, unless the filling code sets both.
        /// </summary>
        public bool IsActive { get; set; }
        public bool IsGenerated { get; set; }
        public bool IsReceived { get; set; }
        public bool IsPutaway { get; set; }
        public bool IsCancelled { get; set; }
        public bool IsClosed { get; set; }
        /// <summary>
        /// The totals are stored values; this class does not sum them from detail rows.
        /// </summary>
        public decimal TotalQty { get; set; }
        public decimal TotalGeneratedQty { get; set; }
        public decimal TotalReceivedQty { get; set; }
        public decimal TotalPutawayQty { get; set; }
        /// <summary>
        /// The list starts as null, so it must be created before Add is called on it.
        /// </summary>
        public List<int> ItemMasterIdList { get; set; }
        public int ItemMasterId { get; set; }
        public string ItemMasterCode { get; set; }
        public string ItemMasterDescription { get; set; }
        public string ItemUomCode { get; set; }
    }

    /// <summary>
    /// Line-level receiving row. Remark and Remarks are two separate properties, and setting one
    /// leaves the other unchanged.
    /// </summary>
    public class ReceivingDetailedReport
    {
        public string DeliveryRefNo { get; set; }
        public string ReceivingRefNo { get; set; }
        public string WarehouseCode { get; set; }
        public int LineNo { get; set; }
        public int ItemMasterId { get; set; }
        public string ItemMasterCode { get; set; }
        public string ItemMasterDescription { get; set; }
        public string ItemUomCode { get; set; }
        public DateTime CreatedDate { get; set; }
        public string CreatedBy { get; set; }
        public decimal Qty { get; set; }
        public decimal GeneratedQty { get; set; }
        public decimal ReceivedQty { get; set; }
        public decimal PutawayQty { get; set; }
        public string Remark { get; set; }
        public string Remarks { get; set; }
        public string Serial { get; set; }
        public string ParentSerial { get; set; }
        public string Batch { get; set; }
        public string ReceivedBy { get; set; }
        /// <summary>
        /// Here ReceivedDate and PutawayDate are non-nullable. An item not yet received or put away
        /// therefore shows DateTime.MinValue, unlike ReceivingSerialReport, where the same dates
        /// are nullable.
        /// </summary>
        public DateTime ReceivedDate { get; set; }
        public bool IsClosed { get; set; }
        public bool IsCancelled { get; set; }
        public bool IsPutaway { get; set; }
        public DateTime PutawayDate { get; set; }
        public string PutawayBy { get; set; }
    }

    /// <summary>
    /// Serial-level receiving row. SupplierSerial and EncodedEPC are plain strings that are stored
    /// as given and not parsed or checked here.
    /// </summary>
    public class ReceivingSerialReport
    {
        public string DeliveryRefNo { get; set; }
        public string ReceivingRefNo { get; set; }
        public string WarehouseCode { get; set; }
        public int LineNo { get; set; }
        public int ItemMasterId { get; set; }
        public string ItemMasterCode { get; set; }
        public string ItemMasterDescription { get; set; }
        public string ItemUomCode { get; set; }
        public string Serial { get; set; }
        public string Batch { get; set; }
        public string SupplierSerial { get; set; }
        public string EncodedEPC { get; set; }
        public decimal Qty { get; set; }
        public DateTime CreatedDate { get; set; }
        public string CreatedBy { get; set; }
        public DateTime? PrintedDate { get; set; }
        public string PrintedBy { get; set; }
        public DateTime? ReceivedDate { get; set; }
        public string ReceivedBy { get; set; }
        public DateTime? PutawayDate { get; set; }
        public string PutawayBy { get; set; }
        public bool IsActive { get; set; }
        public bool IsPrinted { get; set; }
        public bool IsReceived { get; set; }
        public bool IsPutaway { get; set; }
        public string Remarks { get; set; }
    }

    /// <summary>
    /// The picking header carries both the totals and a single LineNo and item fields, so one
    /// instance can stand for a document or for one of its lines.
    /// </summary>
    public class PickingReport
    {
        public long PickingId { get; set; }
        public string PickingRefNo { get; set; }
        public string PickingDocType { get; set; }
        public string OrderRefNo { get; set; }
        public string OrderDocType { get; set; }
        public string DeliveryRefNo { get; set; }
        public string Remark { get; set; }
        public string WarehouseCode { get; set; }
        public string DestWarehouseCode { get; set; }
        public string TransferType { get; set; }
        public string CustomerCode { get; set; }
        public DateTime CreatedDate { get; set; }
        public string CreatedBy { get; set; }
        public DateTime? PickedDate { get; set; }
        public string PickedBy { get; set; }
        public DateTime? IssuedDODate { get; set; }
        public string IssuedDOBy { get; set; }
        public DateTime? IssuedDate { get; set; }
        public string IssuedBy { get; set; }
        public DateTime? ClosedDate { get; set; }
        public string ClosedBy { get; set; }
        public DateTime? CancelledDate { get; set; }
        public string CancelledBy { get; set; }
        public bool IsActive { get; set; }
        public bool IsPicked { get; set; }
        public bool IsIssuedDO { get; set; }
        public bool IsIssued { get; set; }
        public bool IsCancelled { get; set; }
        public bool IsClosed { get; set; }
        /// <summary>
        /// Each of the four totals is set independently. For example, TotalPickedQty is not capped
        /// at TotalQty by this class.
        /// </summary>
        public decimal TotalQty { get; set; }
        public decimal TotalPickedQty { get; set; }
        public decimal TotalIssuedDOQty { get; set; }
        public decimal TotalIssuedQty { get; set; }
        public List<int> ItemMasterIdList { get; set; }
        public int LineNo { get; set; }
        public int ItemMasterId { get; set; }
        public string ItemMasterCode { get; set; }
        public string ItemMasterDescription { get; set; }
        public string ItemUomCode { get; set; }
    }

    /// <summary>
    /// Line-level picking row. IsActive comes with a nullable DeactivatedDate, which stays null on
    /// a line that was never deactivated.
    /// </summary>
    public class PickingDetailedReport
    {
        public string PickingRefNo { get; set; }
        public string OrderRefNo { get; set; }
        public string WarehouseCode { get; set; }
        public string DestWarehouseCode { get; set; }
        public string TransferType { get; set; }
        public string CustomerCode { get; set; }
        public int LineNo { get; set; }
        public int ItemMasterId { get; set; }
        public string ItemMasterCode { get; set; }
        public string ItemMasterDescription { get; set; }
        public string ItemUomCode { get; set; }
        public DateTime CreatedDate { get; set; }
        public string CreatedBy { get; set; }
        public decimal Qty { get; set; }
        public decimal PickedQty { get; set; }
        public decimal IssuedDOQty { get; set; }
        public decimal IssuedQty { get; set; }
        public string Remark { get; set; }
        public bool IsActive { get; set; }
        public DateTime? DeactivatedDate { get; set; }
        public string DeactivatedBy { get; set; }
        public string Serial { get; set; }
        public string ParentSerial { get; set; }
        public bool IsPicked { get; set; }
        public DateTime? PickedDate { get; set; }
        public string PickedBy { get; set; }
        public bool IsIssuedDO { get; set; }
        public DateTime? IssuedDODate { get; set; }
        public bool IsIssued { get; set; }
        public DateTime? IssuedDate { get; set; }
        public string IssuedBy { get; set; }
    }

    /// <summary>
    /// Serial-level picking row. Each status flag sits beside its own nullable date and user
    /// fields.
    /// </summary>
    public class PickingSerialReport
    {
        public string PickingRefNo { get; set; }
        public string OrderRefNo { get; set; }
        public string WarehouseCode { get; set; }
        public string DestWarehouseCode { get; set; }
        public string TransferType { get; set; }
        public string CustomerCode { get; set; }
        public int LineNo { get; set; }
        public int ItemMasterId { get; set; }
        public string ItemMasterCode { get; set; }
        public string ItemMasterDescription { get; set; }
        public string ItemUomCode { get; set; }
        public string Serial { get; set; }
        public string SupplierSerial { get; set; }
        public string EncodedEPC { get; set; }
        public decimal Qty { get; set; }
        public DateTime CreatedDate { get; set; }
        public string CreatedBy { get; set; }
        public DateTime? PickedDate { get; set; }
        public string PickedBy { get; set; }
        public DateTime? IssuedDODate { get; set; }
        public string IssuedDOBy { get; set; }
        public DateTime? IssuedDate { get; set; }
        public string IssuedBy { get; set; }
        public bool IsActive { get; set; }
        public bool IsPicked { get; set; }
        public bool IsIssuedDO { get; set; }
        public bool IsIssued { get; set; }
        public string DeactivatedBy { get; set; }
        public DateTime? DeactivatedDate { get; set; }
    }

    /// <summary>
    /// The reservation header adds IsReserved and TotalReservedQty, and unlike the other headers it
    /// has no single-item fields, only ItemMasterIdList.
    /// </summary>
    public class ReservationReport
    {
        public long OrderId { get; set; }
        public string OrderRefNo { get; set; }
        public string OrderDocType { get; set; }
        public string Remark { get; set; }
        public string WarehouseCode { get; set; }
        public string DestWarehouseCode { get; set; }
        public string TransferType { get; set; }
        public string CustomerCode { get; set; }
        public DateTime CreatedDate { get; set; }
        public string CreatedBy { get; set; }
        public DateTime? PickedDate { get; set; }
        public string PickedBy { get; set; }
        public DateTime? IssuedDODate { get; set; }
        public string IssuedDOBy { get; set; }
        public DateTime? IssuedDate { get; set; }
        public string IssuedBy { get; set; }
        public DateTime? ClosedDate { get; set; }
        public string ClosedBy { get; set; }
        public DateTime? CancelledDate { get; set; }
        public string CancelledBy { get; set; }
        public bool IsActive { get; set; }
        public bool IsReserved { get; set; }
        public bool IsPicked { get; set; }
        public bool IsIssuedDO { get; set; }
        public bool IsIssued { get; set; }
        public bool IsCancelled { get; set; }
        public bool IsClosed { get; set; }
        public decimal TotalQty { get; set; }
        public decimal TotalReservedQty { get; set; }
        public decimal TotalPickedQty { get; set; }
        public decimal TotalIssuedDOQty { get; set; }
        public decimal TotalIssuedQty { get; set; }
        public List<int> ItemMasterIdList { get; set; }
    }

    /// <summary>
    /// Line-level reservation row. It carries the quantity for each stage, but its only date is
    /// CreatedDate.
    /// </summary>
    public class ReservationDetailedReport
    {
        public string OrderRefNo { get; set; }
        public string WarehouseCode { get; set; }
        public string DestWarehouseCode { get; set; }
        public string TransferType { get; set; }
        public string CustomerCode { get; set; }
        public int LineNo { get; set; }
        public int ItemMasterId { get; set; }
        public string ItemMasterCode { get; set; }
        public string ItemMasterDescription { get; set; }
        public string ItemUomCode { get; set; }
        public DateTime CreatedDate { get; set; }
        public string CreatedBy { get; set; }
        public decimal Qty { get; set; }
        public decimal ReservedQty { get; set; }
        public decimal PickedQty { get; set; }
        public decimal IssuedDOQty { get; set; }
        public decimal IssuedQty { get; set; }
        public string Remark { get; set; }
    }

    /// <summary>
    /// IsOverseaShipment is a plain bool. VehicleCode, ContainerNo and SealNo are not required or
    /// cleared by it, so any of them may be null whatever the flag holds.
    /// </summary>
    public class IssuanceReport
    {
        public long DeliveryOrderId { get; set; }
        public string DeliveryRefNo { get; set; }
        public string OrderRefNo { get; set; }
        public string OrderDocType { get; set; }
        public string WarehouseCode { get; set; }
        public string DestWarehouseCode { get; set; }
        public string TransferType { get; set; }
        public string CustomerCode { get; set; }
        public bool IsOverseaShipment { get; set; }
        public string VehicleCode { get; set; }
        public string ContainerNo { get; set; }
        public string SealNo { get; set; }
        public DateTime CreatedDate { get; set; }
        public string CreatedBy { get; set; }
        public DateTime? IssuedDate { get; set; }
        public string IssuedBy { get; set; }
        public DateTime? ClosedDate { get; set; }
        public string ClosedBy { get; set; }
        public DateTime? CancelledDate { get; set; }
        public string CancelledBy { get; set; }
        public bool IsActive { get; set; }
        public bool IsIssued { get; set; }
        public bool IsCancelled { get; set; }
        public bool IsClosed { get; set; }
        public decimal TotalQty { get; set; }
        public List<int> ItemMasterIdList { get; set; }
        public string DeliveryAdd { get; set; }
        public int ItemMasterId { get; set; }
        public string ItemMasterCode { get; set; }
        public string ItemMasterDescription { get; set; }
        public string ItemUomCode { get; set; }
    }

    /// <summary>
    /// Line-level issuance row, keyed by a long DeliveryOrderDetailId and carrying Serial,
    /// ParentSerial and Batch for the line.
    /// </summary>
    public class IssuanceDetailedReport
    {
        public long DeliveryOrderDetailId { get; set; }
        public string DeliveryRefNo { get; set; }
        public string OrderRefNo { get; set; }
        public string OrderDocType { get; set; }
        public string WarehouseCode { get; set; }
        public string DestWarehouseCode { get; set; }
        public string TransferType { get; set; }
        public string CustomerCode { get; set; }
        public bool IsOverseaShipment { get; set; }
        public string VehicleCode { get; set; }
        public string ContainerNo { get; set; }
        public string SealNo { get; set; }
        public bool IsActive { get; set; }
        public bool IsIssued { get; set; }
        public bool IsCancelled { get; set; }
        public bool IsClosed { get; set; }
        public int ItemMasterId { get; set; }
        public string ItemMasterCode { get; set; }
        public string ItemMasterDescription { get; set; }
        public string ItemUomCode { get; set; }
        public decimal Qty { get; set; }
        public string DeliveryAdd { get; set; }
        public string Serial { get; set; }
        public string ParentSerial { get; set; }
        public string Batch { get; set; }
        public DateTime CreatedDate { get; set; }
        public string CreatedBy { get; set; }
        public DateTime? IssuedDate { get; set; }
        public string IssuedBy { get; set; }
        public DateTime? CancelledDate { get; set; }
        public string CancelledBy { get; set; }
    }

    /// <summary>
    /// Serial-level issuance row. Unlike the detailed type, it has no date or user fields.
    /// </summary>
    public class IssuanceSerialReport
    {
        public string DeliveryRefNo { get; set; }
        public string PickingRefNo { get; set; }
        public string OrderRefNo { get; set; }
        public string OrderDocType { get; set; }
        public string WarehouseCode { get; set; }
        public string DestWarehouseCode { get; set; }
        public string TransferType { get; set; }
        public string CustomerCode { get; set; }
        public bool IsOverseaShipment { get; set; }
        public string VehicleCode { get; set; }
        public string ContainerNo { get; set; }
        public string SealNo { get; set; }
        public bool IsActive { get; set; }
        public bool IsIssued { get; set; }
        public bool IsCancelled { get; set; }
        public bool IsClosed { get; set; }
        public int ItemMasterId { get; set; }
        public string ItemMasterCode { get; set; }
        public string ItemMasterDescription { get; set; }
        public string ItemUomCode { get; set; }
        public string Serial { get; set; }
        public string Batch { get; set; }
        public string SupplierSerial { get; set; }
        public string EncodedEPC { get; set; }
        public decimal Qty { get; set; }
    }

    /// <summary>
    /// TransactionId is a string here rather than a number. The origin and destination warehouse,
    /// zone and bin values are names or codes held as strings.
    /// </summary>
    public class InventoryMovementTransactionReport
    {
        public string TransactionId { get; set; }
        public string TranType { get; set; }
        public string Serial { get; set; }
        public string SKU { get; set; }
        public string Description { get; set; }
        public string TransWarehouse { get; set; }
        public string OriWarehouse { get; set; }
        public string DestWarehouse { get; set; }
        public string OriZone { get; set; }
        public string DestZone { get; set; }
        public string OriBin { get; set; }
        public string DestBin { get; set; }
        /// <summary>
        /// Package and TotalPackages are independent ints, and nothing here keeps Package within
        /// TotalPackages.
        /// </summary>
        public int TotalPackages { get; set; }
        public int Package { get; set; }
        public decimal TotalQty { get; set; }
        public decimal Qty { get; set; }
        public string Remark { get; set; }
        public DateTime TransactionDate { get; set; }
        public string TransactionBy { get; set; }
    }

    /// <summary>
    /// WarehouseSummaryId, ItemMasterId and ItemUOMId are strings here, while other report types
    /// hold ItemMasterId as an int, so matching rows across types needs parsing or ToString.
    /// </summary>
    public class StockMovementReport
    {
        public string WarehouseSummaryId { get; set; }
        public string ItemMasterId { get; set; }
        public string ItemMasterCode { get; set; }
        public string ItemMasterDescription { get; set; }
        public string ItemUOMId { get; set; }
        public string ItemUomCode { get; set; }
        public int OpeningStockBalance { get; set; }
        public int SKUInput { get; set; }
        public int SKUOutput { get; set; }
        /// <summary>
        /// StockBalance is stored rather than derived. A row with 10 opening, 5 input and 3 output
        /// holds 8 only if the code filling it sets 8.
        /// </summary>
        public int StockBalance { get; set; }
        /// <summary>
        /// StockBalanceValue and UnitPrice are decimals set independently, and this class does not
        /// multiply StockBalance by UnitPrice.
        /// </summary>
        public decimal StockBalanceValue { get; set; }
        public DateTime TransactionDate { get; set; }
        public int OpeningCount { get; set; }
        public int ClosingCount { get; set; }
        public decimal UnitPrice { get; set; }
        public DateTime CreatedDate { get; set; }
        public int IssuanceQty { get; set; }
        public int ReceivingQty { get; set; }
        public int DisposedQty { get; set; }
        public int WriteOffQty { get; set; }
        public int ReturnedQty { get; set; }
        public int AdjustedInQty { get; set; }
        public int AdjustedOutQty { get; set; }
    }

    public class TagExtractionDetail
    {
        public string ReceivingRefNo { get; set; }
        public string SupplierRefNo { get; set; }
        public string Code { get; set; }
        public int Count { get; set; }
    }

    /// <summary>
    /// Two bare ints. Nothing checks that Start is not above End, or defines whether the bounds are
    /// inclusive.
    /// </summary>
    public class Period
    {
        public int Start { get; set; }
        public int End { get; set; }
    }

    /// <summary>
    /// ReceivedDate is non-nullable, so a row left unset reads as DateTime.MinValue.
    /// </summary>
    public class InventoryAgingReport
    {
        public long ItemSerialId { get; set; }
        public int ItemMasterId { get; set; }
        public string Serial { get; set; }
        public decimal Qty { get; set; }
        public DateTime ReceivedDate { get; set; }
        public string SKU { get; set; }
        public string Description { get; set; }
        public string Warehouse { get; set; }
        public string UOM { get; set; }
    }

    /// <summary>
    /// Pairs a label with a predicate over dates. DateRangeCondition is null until assigned, and
    /// calling a null delegate throws NullReferenceException, so use ?.Invoke or check it first.
    /// For example, a condition d =&gt; d &lt; cutoff returns true for every date before cutoff.
    /// </summary>
    public class PeriodName
    {
        public string Name { get; set; }
        public Func<DateTime, bool> DateRangeCondition { get; set; }
    }

    public class InventoryTurnoverReport
    {
        public int ItemMasterId { get; set; }
        public int WarehouseId { get; set; }
        public string SKU { get; set; }
        public string Description { get; set; }
        public string Warehouse { get; set; }
        public int IssuanceQty { get; set; }
        public int TransferQty { get; set; }
        public int MarkSoldQty { get; set; }
        public int StartQty { get; set; }
        public int EndQty { get; set; }
        /// <summary>
        /// Both ratios are nullable decimals, so a row can hold no ratio at all, which is distinct
        /// from a ratio of 0.
        /// </summary>
        public decimal? TurnoverRatio { get; set; }
        public decimal? TurnoverRatioWithoutTransfer { get; set; }
    }

    public class MarkSoldDetailedReport
    {
        public string Serial { get; set; }
        public int ItemMasterId { get; set; }
        public string Sku { get; set; }
        public string Description { get; set; }
        public string Remark { get; set; }
        public string Warehouse { get; set; }
        public DateTime TransactionDate { get; set; }
        public string TransactedBy { get; set; }
        public string TransactionType { get; set; }
    }

    /// <summary>
    /// Collects what a Microsoft.Reporting.WebForms report needs in one object: the report file
    /// path, title, type, data sources and parameters.
    /// </summary>
    public class ReportWebFormsModel
    {
        /// <summary>
        /// The constructor creates both lists so that a new instance accepts Add calls straight
        /// away. The setters are public, though, and assigning null later brings back
        /// NullReferenceException on Add.
        /// </summary>
        public ReportWebFormsModel()
        {
            DataSources = new List<Microsoft.Reporting.WebForms.ReportDataSource>();
            Parameters = new List<Microsoft.Reporting.WebForms.ReportParameter>();
        }

        public string ReportFilePath { get; set; }
        public string ReportTitle { get; set; }
        public string ReportType { get; set; }
        public List<Microsoft.Reporting.WebForms.ReportDataSource> DataSources { get; set; }
        public List<Microsoft.Reporting.WebForms.ReportParameter> Parameters { get; set; }
        /// <summary>
        /// HaveParams is a separate flag, not derived from Parameters.Count. A model holding two
        /// parameters with HaveParams left false still reads false.
        /// </summary>
        public bool HaveParams { get; set; }
        /// <summary>
        /// Each ReportDataSource carries its own Name, which the report definition matches against
        /// its dataset names. This single string is a separate value that the class does not apply
        /// to the entries in DataSources.
        /// </summary>
        public string DataSetName { get; set; }
    }
}

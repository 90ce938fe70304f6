/*
 * Declares property-only row types with no constructors, validation or methods, so each value is
 * whatever a caller assigns. Unassigned members keep the C# defaults: null for strings, 0 for
 * numbers, false for bools and DateTime.MinValue for DateTime. No type refers to another, and
 * quantities use int in some types and decimal in others, so moving values between them can need a
 * conversion.
 */
using System;

namespace Cyrivel.Data.Models
{
    public class QCStagingFormat
    {
        public long StockId { get; set; }
        public string SKU { get; set; }
        public string Description { get; set; }
        public string Color { get; set; }
        public string Size { get; set; }
        public int TotalQty { get; set; }
    }

    public class IdlingSummaryFormat
    {
        public long StockId { get; set; }
        public int LocationId2 { get; set; }
        public string SKU { get; set; }
        public string Description { get; set; }
        public string Size { get; set; }
        public string Color { get; set; }
        public string Site { get; set; }
        /// <summary>
        /// This DateTime is not nullable, so a row whose date was never set reads as
        /// DateTime.MinValue rather than null.
        /// </summary>
        public DateTime ReceivedDate { get; set; }
        public int TotalQty { get; set; }
        /// <summary>
        /// days_30 through days_other are seven independent counts. The class does not tie them to
        /// TotalQty, so any check that they add up has to happen where the row is filled.
        /// </summary>
        public int days_30 { get; set; }
        public int days_60 { get; set; }
        public int days_90 { get; set; }
        public int days_120 { get; set; }
        public int days_150 { get; set; }
        public int days_180 { get; set; }
        public int days_other { get; set; }
    }

    public class UserAccessDetails
    {
        public string Username { get; set; }
    }

    public class TransactionsDetails
    {
        public string SerialNo { get; set; }
        public string Batch { get; set; }
        public string SKU { get; set; }
        public string Description { get; set; }
        public decimal Qty { get; set; }
    }

    public class TopSelling
    {
        public long ReceivingDetailId { get; set; }
        /// <summary>
        /// Both ids are nullable, so a row can carry no item or UOM link at all. Read them with
        /// HasValue or ?? before using them as keys.
        /// </summary>
        public int? ItemMasterId { get; set; }
        public int? ItemUomId { get; set; }
        public string SKUCode { get; set; }
        public string Description { get; set; }
        public string UOMCode { get; set; }
        public decimal qty { get; set; }
    }

    public class MiscDetails
    {
        public long MiscDetailId { get; set; }
        public int LineNo { get; set; }
        public string SKUCode { get; set; }
        public string Description { get; set; }
        public string UOMCode { get; set; }
        public string Remark { get; set; }
        public decimal Qty { get; set; }
        public string CreatedBy { get; set; }
        /// <summary>
        /// The date is held as a string, so its format depends on whoever fills it, and it sorts as
        /// text: ordinally "10/01" comes before "9/30".
        /// </summary>
        public string CreatedDate { get; set; }
    }

    public class MiscSerials
    {
        public string Serial { get; set; }
        public decimal Qty { get; set; }
    }

    public class StockBalance
    {
        public string SKU { get; set; }
        public string Description { get; set; }
        public string UOM { get; set; }
        public string Batch { get; set; }
        public decimal BF { get; set; }
        public decimal Input { get; set; }
        public decimal Output { get; set; }
        /// <summary>
        /// Balance is stored, not computed, so it agrees with BF, Input and Output only if the code
        /// that fills the row makes it agree.
        /// </summary>
        public decimal Balance { get; set; }
    }

    public class StockAdjustment
    {
        public string RefNo { get; set; }
        public string Warehouse { get; set; }
        public string AdjustmentType { get; set; }
        public int AdjustmentTypeId { get; set; }
        public string RejectedRemark { get; set; }
        public string Remark { get; set; }
        public string Serial { get; set; }
        public string SerialRemark { get; set; }
        /// <summary>
        /// Only the two quantities are kept. Any change amount must be derived: an OriginalQty of
        /// 10 and a NewQty of 7 give -3.
        /// </summary>
        public decimal OriginalQty { get; set; }
        public decimal NewQty { get; set; }
        public int TotalApprovalLevel { get; set; }
        /// <summary>
        /// Nothing here keeps CurrentApprovalLevel between 0 and TotalApprovalLevel.
        /// </summary>
        public int CurrentApprovalLevel { get; set; }
        public string Status { get; set; }
        public string CreatedDate { get; set; }
        public string CreatedBy { get; set; }
        public string ApproveDate { get; set; }
        public string ApproveBy { get; set; }
        public string RejectedDate { get; set; }
        public string RejectedBy { get; set; }
        public string CancelledDate { get; set; }
        public string CancelledBy { get; set; }
        /// <summary>
        /// IsApproved and IsRejected are separate flags, and this class does not make them
        /// exclusive, so both can be true at once.
        /// </summary>
        public bool IsApproved { get; set; }
        public bool IsRejected { get; set; }
    }
}

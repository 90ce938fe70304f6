/*
 * Describes one item serial record in full: its identity, bin and warehouse, item and unit,
 * quantity and weight, a set of state flags, and who created, received or regraded it and when.
 * The flags are separate fields with no logic tying them together, so any combination can be set
 * at once. Consumers decide which states exclude each other.
 */
using System;

namespace JsonDataClass
{
    public class JsonItemSerialModel
    {
        public string Batch { get; set; }
        public string BinCode { get; set; }
        public int BinId { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedDate { get; set; }
        public string EncodedEpc { get; set; }
        public bool HasChild { get; set; }
        public bool IsActive { get; set; }
        public bool IsDisposalTransit { get; set; }
        public bool IsDisposed { get; set; }
        public bool IsIssued { get; set; }
        public bool IsLoanTransit { get; set; }
        public bool IsMissing { get; set; }
        public bool IsPallet { get; set; }
        public bool IsPicked { get; set; }
        public bool IsQC { get; set; }
        public bool IsReceived { get; set; }
        public bool IsReserved { get; set; }
        public bool IsTransferTransit { get; set; }
        public bool IsWriteOff { get; set; }
        public bool IsWriteOffTransit { get; set; }
        public string ItemMasterCode { get; set; }
        /// <summary>
        /// The nullable ids and dates stay null when no value is given, unlike the non-nullable
        /// ints, which read zero.
        /// </summary>
        public int? ItemMasterId { get; set; }
        public long ItemSerialId { get; set; }
        public int? ItemUomId { get; set; }
        public long? OriginalSerialId { get; set; }
        public int? Packages { get; set; }
        public long? ParentSerialId { get; set; }
        public int PrintedCount { get; set; }
        /// <summary>
        /// Qty and Weight are decimal, so a value such as 0.1 is stored exactly.
        /// </summary>
        public decimal Qty { get; set; }
        public int? ReceivedBy { get; set; }
        public DateTime? ReceivedDate { get; set; }
        public int? RegradedBy { get; set; }
        public DateTime? RegradedDate { get; set; }
        public int? RegradedItemMasterId { get; set; }
        public string RegradedSerial { get; set; }
        public string Remark { get; set; }
        public string Serial { get; set; }
        public int SplitCount { get; set; }
        public string WarehouseCode { get; set; }
        public int WarehouseId { get; set; }
        public decimal Weight { get; set; }
    }
}

/*
 * Holds one item serial: identity (ItemSerialId, Serial, SupplierSerial, EncodedEPC), location
 * strings such as Warehouse, Zone and Bin, decimal quantities and weight, and a set of independent
 * status flags. CreatedDate is a non-nullable DateTime, so when unset it holds DateTime.MinValue
 * rather than null.
 */
using System;

namespace JsonDataClass.Standard
{
    public class JsonSyncItemSerial
    {
        public string Batch { get; set; }
        public string Bin { get; set; }
        public DateTime CreatedDate { get; set; }
        public string Description { get; set; }
        public decimal DisplayQty { get; set; }
        public string EncodedEPC { get; set; }
        public bool IsActive { get; set; }
        public bool IsDisposed { get; set; }
        public bool IsDisposeTransit { get; set; }
        public bool IsIssued { get; set; }
        public bool IsLoanTransit { get; set; }
        public bool IsMissing { get; set; }
        public bool IsPicked { get; set; }
        public bool IsQCed { get; set; }
        public bool IsReceived { get; set; }
        public bool IsReserved { get; set; }
        public bool IsWriteOffTransit { get; set; }
        public bool IsWrittenOff { get; set; }
        public string ItemMasterCode { get; set; }
        public int ItemMasterId { get; set; }
        public long ItemSerialId { get; set; }
        public decimal Qty { get; set; }
        /// <summary>
        /// Nullable, so a serial with no receipt date reads null instead of a default date; nothing
        /// here keeps it in step with IsReceived.
        /// </summary>
        public DateTime? ReceivedDate { get; set; }
        public string Remarks { get; set; }
        public string Serial { get; set; }
        public string SupplierSerial { get; set; }
        public string Uom { get; set; }
        public string Warehouse { get; set; }
        public decimal Weight { get; set; }
        public string Zone { get; set; }
    }
}

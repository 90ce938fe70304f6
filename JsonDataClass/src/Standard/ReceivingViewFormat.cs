/*
 * Describes a receiving order as read back. It holds header codes, its detail lines as
 * ReceivingDetailViewFormat entries, and flags with who and when for printing, generating,
 * receiving, put-away and closing, plus who and when for cancelling.
 */
using System;
using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class ReceivingViewFormat
    {
        /// <summary>
        /// Each stage date is DateTime?, so a stage that has not happened can have no date;
        /// CreatedDate is the only non-nullable date.
        /// </summary>
        public string CancelledBy { get; set; }
        public DateTime? CancelledDate { get; set; }
        public string ClosedBy { get; set; }
        public DateTime? ClosedDate { get; set; }
        public string CreatedBy { get; set; }
        public DateTime CreatedDate { get; set; }
        public List<ReceivingDetailViewFormat> Details { get; set; }
        /// <summary>
        /// A string here, while the create input uses the ReceivingDocType enum.
        /// </summary>
        public string DocType { get; set; }
        public string EntityCode { get; set; }
        public string GeneratedBy { get; set; }
        public DateTime? GeneratedDate { get; set; }
        public bool IsActive { get; set; }
        public bool IsClosed { get; set; }
        public bool IsGenerated { get; set; }
        public bool IsPrinted { get; set; }
        public bool IsPutaway { get; set; }
        public bool IsReceived { get; set; }
        /// <summary>
        /// A long key; the update input finds the order by OrderNo instead.
        /// </summary>
        public long OrderId { get; set; }
        public string PrintedBy { get; set; }
        public DateTime? PrintedDate { get; set; }
        public string PutawayBy { get; set; }
        public DateTime? PutawayDate { get; set; }
        public string ReceivedBy { get; set; }
        public DateTime? ReceivedDate { get; set; }
        public string RefNo { get; set; }
        public string Remark { get; set; }
        public string UpdatedBy { get; set; }
        public DateTime? UpdatedDate { get; set; }
        public string VendorCode { get; set; }
        public string WarehouseCode { get; set; }
    }
}

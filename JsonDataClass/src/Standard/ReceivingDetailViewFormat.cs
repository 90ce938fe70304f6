/*
 * Describes one receiving line as read back. It pairs the ordered Quantity with separate decimal
 * amounts for received, put-away, generated, unposted and discrepancy stock, and adds audit
 * fields.
 */
using System;
using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class ReceivingDetailViewFormat
    {
        public string CreatedBy { get; set; }
        public DateTime CreatedDate { get; set; }
        public string DeactivatedBy { get; set; }
        /// <summary>
        /// Nullable, so a line that was never deactivated can have no date, while CreatedDate
        /// always holds a value.
        /// </summary>
        public DateTime? DeactivatedDate { get; set; }
        public decimal DiscrepancyQty { get; set; }
        public decimal GeneratedQty { get; set; }
        public bool IsActive { get; set; }
        public string ItemMasterCode { get; set; }
        public string ItemUomCode { get; set; }
        public int LineNo { get; set; }
        public decimal PutawayQty { get; set; }
        public decimal Quantity { get; set; }
        public decimal ReceivedQty { get; set; }
        public string Remark { get; set; }
        /// <summary>
        /// Both serial lists start null rather than empty.
        /// </summary>
        public List<string> SupplierSerial { get; set; }
        public decimal UnpostedQty { get; set; }
        public List<string> UnpostedSerial { get; set; }
        public string UpdatedBy { get; set; }
        public DateTime? UpdatedDate { get; set; }
    }
}

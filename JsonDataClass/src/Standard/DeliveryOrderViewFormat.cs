/*
 * Display form of a delivery order: its DeliveryRefNo and OrderRefNo, item lines, a user and
 * string date for each of the created, issued, closed and cancelled steps, and a separate bool for
 * each status.
 */
using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class DeliveryOrderViewFormat
    {
        public string CancelledBy { get; set; }
        public string CancelledDate { get; set; }
        public string ClosedBy { get; set; }
        public string ClosedDate { get; set; }
        public string CreatedBy { get; set; }
        public string CreatedDate { get; set; }
        /// <summary>
        /// Starts as an empty list, so it is non-null unless null is assigned.
        /// </summary>
        public List<DeliveryDetailsViewFormat> DeliveryDetailsListing { get; set; } = new List<DeliveryDetailsViewFormat>();
        public string DeliveryRefNo { get; set; }
        public bool IsActive { get; set; }
        public bool IsCancelled { get; set; }
        public bool IsClosed { get; set; }
        public bool IsIssued { get; set; }
        public string IssuedBy { get; set; }
        public string IssuedDate { get; set; }
        public string OrderRefNo { get; set; }
    }
}

/*
 * One picking order for display, tracking its lifecycle through a flag plus a by/date string pair
 * for picking, issuing, DO issuing, closing and cancelling; nothing here keeps each flag
 * consistent with its pair. Warehouse and destination warehouse are both plain strings.
 */
using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class PickingViewFormat
    {
        public string CancelledBy { get; set; }
        public string CancelledDate { get; set; }
        public string ClosedBy { get; set; }
        public string ClosedDate { get; set; }
        public string CreatedBy { get; set; }
        public string CreatedDate { get; set; }
        public string DestinationWarehouse { get; set; }
        public bool IsActive { get; set; }
        public bool IsCancelled { get; set; }
        public bool IsClosed { get; set; }
        public bool IsIssued { get; set; }
        public bool IsIssuedDO { get; set; }
        public bool IsPicked { get; set; }
        public string IssuedBy { get; set; }
        public string IssuedDate { get; set; }
        public string IssuedDOBy { get; set; }
        public string IssuedDODate { get; set; }
        public string PickedBy { get; set; }
        public string PickedDate { get; set; }
        /// <summary>
        /// Starts as an empty list, so a view with no detail lines reads as empty rather than null.
        /// </summary>
        public List<PickingDetailsViewFormat> PickingDetailsListing { get; set; } = new List<PickingDetailsViewFormat>();
        public string PickingRefNo { get; set; }
        public string Remarks { get; set; }
        public string ReservationRefNo { get; set; }
        public string UpdatedBy { get; set; }
        public string UpdatedDate { get; set; }
        public string Warehouse { get; set; }
    }
}

/*
 * Describes a reservation order as read back, with header codes and its lines in
 * ReservationDetailsListing.
 */
using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class ReservationViewFormat
    {
        public string CancelledBy { get; set; }
        /// <summary>
        /// Every date here is a string rather than DateTime. Flags cover reserving, picking,
        /// issuing, delivery-order issuing, closing and cancelling. All of them except IsReserved
        /// have a matching who and when pair.
        /// </summary>
        public string CancelledDate { get; set; }
        public string ClosedBy { get; set; }
        public string ClosedDate { get; set; }
        public string CreatedBy { get; set; }
        public string CreatedDate { get; set; }
        public string Customer { get; set; }
        public string DestinationWarehouse { get; set; }
        public string DocType { get; set; }
        public bool IsActive { get; set; }
        public bool IsCancelled { get; set; }
        public bool IsClosed { get; set; }
        public bool IsIssued { get; set; }
        public bool IsIssuedDO { get; set; }
        public bool IsPicked { get; set; }
        public bool IsReserved { get; set; }
        public string IssuedBy { get; set; }
        public string IssuedDate { get; set; }
        public string IssuedDOBy { get; set; }
        public string IssuedDODate { get; set; }
        public string PickedBy { get; set; }
        public string PickedDate { get; set; }
        public string RefNo { get; set; }
        public string Remarks { get; set; }
        public List<ReservationDetailsViewFormat> ReservationDetailsListing { get; set; }
        public string UpdatedBy { get; set; }
        public string UpdatedDate { get; set; }
        public string Warehouse { get; set; }
    }
}

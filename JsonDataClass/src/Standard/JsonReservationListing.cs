using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    /// <summary>
    /// Pairs Success and Message with ReservationListing, which has no initializer, so it is null
    /// until assigned.
    /// </summary>
    public class JsonReservationListing
    {
        public string Message { get; set; }
        public List<ReservationViewFormat> ReservationListing { get; set; }
        public bool Success { get; set; }
    }
}

using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    /// <summary>
    /// Wraps a list of UpdateReservationOrderDetailsFormat entries; the list stays null until
    /// assigned.
    /// </summary>
    public class JsonReservationDetailsUpdate
    {
        public List<UpdateReservationOrderDetailsFormat> ReservationOrdersDetailsUpdates { get; set; }
    }
}

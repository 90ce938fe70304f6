using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    /// <summary>
    /// Wraps a list of UpdateReservationOrderFormat entries, null until assigned.
    /// </summary>
    public class JsonReservationUpdate
    {
        public List<UpdateReservationOrderFormat> ReservationOrdersUpdates { get; set; }
    }
}

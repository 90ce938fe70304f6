/*
 * Wraps a list of ReservationOrderFormat entries, null until assigned.
 */
using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class JsonPicking
    {
        public List<ReservationOrderFormat> ReservationOrders { get; set; }
    }
}

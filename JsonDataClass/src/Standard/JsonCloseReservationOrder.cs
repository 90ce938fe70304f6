/*
 * Wraps a list of CloseReservationOrderFormat entries, null until assigned.
 */
using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class JsonCloseReservationOrder
    {
        public List<CloseReservationOrderFormat> CloseReservationOrders { get; set; }
    }
}

/*
 * Wraps a list of CancelReservationOrderFormat entries, null until assigned.
 */
using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class JsonCancelReservationOrder
    {
        public List<CancelReservationOrderFormat> CancelReservationOrders { get; set; }
    }
}

/*
 * Wraps a list of CancelDeliveryOrderFormat entries, null until assigned.
 */
using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class JsonCancelDeliveryOrder
    {
        public List<CancelDeliveryOrderFormat> CancelDeliveryOrders { get; set; }
    }
}

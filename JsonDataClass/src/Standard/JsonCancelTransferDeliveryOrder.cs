/*
 * Wraps a list of CancelTransferDeliveryOrderFormat entries, null until assigned.
 */
using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class JsonCancelTransferDeliveryOrder
    {
        public List<CancelTransferDeliveryOrderFormat> CancelTransferDeliveryOrders { get; set; }
    }
}

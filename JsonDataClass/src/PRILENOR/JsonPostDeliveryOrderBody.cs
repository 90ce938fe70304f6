/*
 * Batch of DeliveryOrder entries; the same shape as JsonPutDeliveryOrderBody.
 */
using System.Collections.Generic;

namespace JsonDataClass.PRILENOR
{
    public class JsonPostDeliveryOrderBody
    {
        public List<DeliveryOrder> Orders { get; set; }
    }
}

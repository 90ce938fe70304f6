/*
 * Batch of delete requests, each naming an order by RefNo and TripID.
 */
using System.Collections.Generic;

namespace JsonDataClass.PRILENOR
{
    public class JsonDeleteDeliveryOrderBody
    {
        public List<JsonDeleteDeliveryOrderOrderBody> Orders { get; set; }
    }
}

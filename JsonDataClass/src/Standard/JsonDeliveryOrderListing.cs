/*
 * Pairs a Success flag and Message with a DeliveryOrderViewFormat list that starts empty rather
 * than null.
 */
using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class JsonDeliveryOrderListing
    {
        public List<DeliveryOrderViewFormat> DeliveryOrderListing { get; set; } = new List<DeliveryOrderViewFormat>();
        public string Message { get; set; }
        public bool Success { get; set; }
    }
}

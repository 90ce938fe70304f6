using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class JsonDeliveryOrderListing
    {
        public List<DeliveryOrderViewFormat> DeliveryOrderListing { get; set; }
        public string Message { get; set; }
        public bool Success { get; set; }
    }
}

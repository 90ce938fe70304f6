using System.Collections.Generic;

namespace JsonDataClass
{
    public class JsonIncomingDeliveryOrderDetail
    {
        public List<string> DeliveryOrderDetails { get; set; }
    }
}

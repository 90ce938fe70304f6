using System.Collections.Generic;

namespace JsonDataClass
{
    public class JsonIncomingDeliveryOrderSerial
    {
        public List<string> DeliveryOrderSerials { get; set; }
    }
}

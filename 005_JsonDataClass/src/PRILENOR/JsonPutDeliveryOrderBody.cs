using System.Collections.Generic;

namespace JsonDataClass.PRILENOR
{
    public class JsonPutDeliveryOrderBody
    {
        public List<JsonPutDeliveryOrderOrderBody> Orders { get; set; }
    }
}

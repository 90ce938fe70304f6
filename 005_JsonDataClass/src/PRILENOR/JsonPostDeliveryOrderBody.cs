using System.Collections.Generic;

namespace JsonDataClass.PRILENOR
{
    public class JsonPostDeliveryOrderBody
    {
        public List<JsonPostDeliveryOrderOrderBody> Orders { get; set; }
    }
}

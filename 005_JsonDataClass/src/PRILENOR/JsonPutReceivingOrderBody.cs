using System.Collections.Generic;

namespace JsonDataClass.PRILENOR
{
    public class JsonPutReceivingOrderBody
    {
        public List<JsonPutReceivingOrderOrderBody> Orders { get; set; }
    }
}

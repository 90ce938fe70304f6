using System.Collections.Generic;

namespace JsonDataClass.PRILENOR
{
    public class JsonPutPickingOrderBody
    {
        public List<JsonPutPickingOrderOrderBody> Orders { get; set; }
    }
}

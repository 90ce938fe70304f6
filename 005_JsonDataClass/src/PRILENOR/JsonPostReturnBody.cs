using System.Collections.Generic;

namespace JsonDataClass.PRILENOR
{
    public class JsonPostReturnBody
    {
        public List<JsonPostReturnOrderBody> Orders { get; set; }
    }
}

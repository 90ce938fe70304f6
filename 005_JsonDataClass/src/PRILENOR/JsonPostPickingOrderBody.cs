using System.Collections.Generic;

namespace JsonDataClass.PRILENOR
{
    public class JsonPostPickingOrderBody
    {
        public List<string> Orders { get; set; }
    }
}

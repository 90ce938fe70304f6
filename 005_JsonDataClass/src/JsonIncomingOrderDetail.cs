using System.Collections.Generic;

namespace JsonDataClass
{
    public class JsonIncomingOrderDetail
    {
        public List<string> OrderDetails { get; set; }
    }
}

using System.Collections.Generic;

namespace JsonDataClass
{
    public class JsonIncomingReceivingDetail
    {
        public List<string> ReceivingDetails { get; set; }
    }
}

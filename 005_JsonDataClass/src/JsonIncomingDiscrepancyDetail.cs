using System.Collections.Generic;

namespace JsonDataClass
{
    public class JsonIncomingDiscrepancyDetail
    {
        public List<string> DiscrepancyDetails { get; set; }
    }
}

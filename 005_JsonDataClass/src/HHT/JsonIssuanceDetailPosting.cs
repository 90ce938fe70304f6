using System.Collections.Generic;

namespace JsonDataClass.HHT
{
    public class JsonIssuanceDetailPosting
    {
        public List<string> OrderSerialList { get; set; }
    }
}

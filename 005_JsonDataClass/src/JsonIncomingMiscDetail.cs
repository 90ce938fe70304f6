using System.Collections.Generic;

namespace JsonDataClass
{
    public class JsonIncomingMiscDetail
    {
        public List<string> MiscDetails { get; set; }
    }
}

using System.Collections.Generic;

namespace JsonDataClass
{
    public class JsonIncomingItemSerials
    {
        public List<string> ItemSerials { get; set; }
    }
}

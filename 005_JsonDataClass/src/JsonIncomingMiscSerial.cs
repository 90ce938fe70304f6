using System.Collections.Generic;

namespace JsonDataClass
{
    public class JsonIncomingMiscSerial
    {
        public List<string> MiscSerials { get; set; }
    }
}

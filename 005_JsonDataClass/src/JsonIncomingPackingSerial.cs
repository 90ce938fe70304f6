using System.Collections.Generic;

namespace JsonDataClass
{
    public class JsonIncomingPackingSerial
    {
        public List<string> PackingSerials { get; set; }
    }
}

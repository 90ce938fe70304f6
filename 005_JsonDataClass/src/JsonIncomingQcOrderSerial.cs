using System.Collections.Generic;

namespace JsonDataClass
{
    public class JsonIncomingQcOrderSerial
    {
        public List<string> QcOrderSerials { get; set; }
    }
}

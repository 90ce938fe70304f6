using System.Collections.Generic;

namespace JsonDataClass
{
    public class JsonIncomingReceivingSerial
    {
        public List<string> ReceivingSerials { get; set; }
    }
}

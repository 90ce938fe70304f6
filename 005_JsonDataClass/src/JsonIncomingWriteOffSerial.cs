using System.Collections.Generic;

namespace JsonDataClass
{
    public class JsonIncomingWriteOffSerial
    {
        public List<string> WriteOffSerials { get; set; }
    }
}

using System.Collections.Generic;

namespace JsonDataClass
{
    public class JsonIncomingAdjustmentSerial
    {
        public List<string> AdjustmentSerials { get; set; }
    }
}

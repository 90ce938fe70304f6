using System.Collections.Generic;

namespace JsonDataClass
{
    public class JsonIncomingPickingSerial
    {
        public List<string> PickingSerials { get; set; }
    }
}

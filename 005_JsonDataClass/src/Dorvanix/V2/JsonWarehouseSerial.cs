using System.Collections.Generic;

namespace JsonDataClass.Dorvanix.V2
{
    public class JsonWarehouseSerial
    {
        public List<string> SerialIdList { get; set; }
        public int WarehouseId { get; set; }
    }
}

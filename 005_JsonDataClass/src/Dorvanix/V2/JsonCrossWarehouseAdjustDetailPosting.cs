using System.Collections.Generic;

namespace JsonDataClass.Dorvanix.V2
{
    public class JsonCrossWarehouseAdjustDetailPosting
    {
        public List<JsonCrossWarehouseAdjustDetailSerialIdPosting> SerialIdList { get; set; }
        public int WarehouseId { get; set; }
    }
}

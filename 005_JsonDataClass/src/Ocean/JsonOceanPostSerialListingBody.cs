using System.Collections.Generic;

namespace JsonDataClass.Ocean
{
    public class JsonOceanPostSerialListingBody
    {
        public List<string> Serials { get; set; }
        public string WarehouseCode { get; set; }
    }
}

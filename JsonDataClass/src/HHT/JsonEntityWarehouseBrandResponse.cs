/*
 * Reply carrying a success flag and the list of warehouse-to-brand id pairs.
 */
using System.Collections.Generic;

namespace JsonDataClass.HHT
{
    public class JsonEntityWarehouseBrandResponse
    {
        public bool Success { get; set; }
        public List<JsonWarehouseBrandMap> WarehouseBrandMapList { get; set; }
    }
}

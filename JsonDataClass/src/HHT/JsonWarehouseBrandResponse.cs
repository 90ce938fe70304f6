/*
 * Reply returning only a list of brand ids and a success flag.
 */
using System.Collections.Generic;

namespace JsonDataClass.HHT
{
    public class JsonWarehouseBrandResponse
    {
        public List<int> BrandIdList { get; set; }
        public bool Success { get; set; }
    }
}

/*
 * One Listing entry: a WarehouseCode and the Serials strings under it.
 */
using System.Collections.Generic;

namespace JsonDataClass.Ocean
{
    public class detail
    {
        public List<string> Serials { get; set; }
        public string WarehouseCode { get; set; }
    }
}

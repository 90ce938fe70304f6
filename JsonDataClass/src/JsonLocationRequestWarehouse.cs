/*
 * Gives a warehouse id and a list of brand ids; the list may be null.
 */
using System.Collections.Generic;

namespace JsonDataClass
{
    public class JsonLocationRequestWarehouse
    {
        public List<int> BrandIds { get; set; }
        public int WarehouseId { get; set; }
    }
}

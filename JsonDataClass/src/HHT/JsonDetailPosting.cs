/*
 * Detail posting for one item master in one warehouse, together with its SKU rows.
 */
using System.Collections.Generic;

namespace JsonDataClass.HHT
{
    public class JsonDetailPosting
    {
        public int ItemMasterId { get; set; }
        public List<JsonSKU> SkuDetailList { get; set; }
        public int WarehouseId { get; set; }
    }
}

/*
 * Posted stock count for a warehouse and count id, given as EPC strings and SKU lines, with a
 * remark and an overwrite flag.
 */
using System.Collections.Generic;

namespace JsonDataClass.HHT
{
    public class JsonStockCountPosting
    {
        public List<string> EpcDetails { get; set; }
        public bool IsOverwriteCount { get; set; }
        public string Remark { get; set; }
        public List<JsonSKU> SkuDetailList { get; set; }
        public long StockCountId { get; set; }
        public int WarehouseId { get; set; }
    }
}

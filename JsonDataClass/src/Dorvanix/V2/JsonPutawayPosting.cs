/*
 * Putaway into one destination bin in a warehouse. EPCs are listed as strings and SKU rows are
 * listed separately.
 */
using System.Collections.Generic;

namespace JsonDataClass.Dorvanix.V2
{
    public class JsonPutawayPosting
    {
        public int DestinationBinId { get; set; }
        public List<string> EpcDetails { get; set; }
        public List<JsonDataClass.HHT.JsonSKU> SkuDetails { get; set; }
        public int WarehouseId { get; set; }
    }
}

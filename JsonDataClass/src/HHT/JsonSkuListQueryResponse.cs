/*
 * Reply listing SKU query records, each an item master with its unit and barcode.
 */
using System.Collections.Generic;

namespace JsonDataClass.HHT
{
    public class JsonSkuListQueryResponse
    {
        public List<JsonSkuQuery> Details { get; set; }
        public string Message { get; set; }
        public bool Success { get; set; }
    }
}

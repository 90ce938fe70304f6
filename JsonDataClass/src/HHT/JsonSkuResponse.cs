/*
 * SKU reply holding either one Detail or a Details list, with the order id and number; Details
 * starts as an empty list, Detail as null.
 */
using System.Collections.Generic;

namespace JsonDataClass.HHT
{
    public class JsonSkuResponse
    {
        public JsonSKU Detail { get; set; }
        public List<JsonSKU> Details { get; set; } = new List<JsonSKU>();
        public string Message { get; set; }
        public int OrderId { get; set; }
        public string OrderNo { get; set; }
        public bool Success { get; set; }
    }
}

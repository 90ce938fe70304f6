/*
 * Reply holding one SKU query record with a message and success flag.
 */
namespace JsonDataClass.HHT
{
    public class JsonSkuQueryResponse
    {
        public JsonSkuQuery Detail { get; set; }
        public string Message { get; set; }
        public bool Success { get; set; }
    }
}

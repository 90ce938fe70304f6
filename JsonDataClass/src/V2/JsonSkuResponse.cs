/*
 * Result envelope pairing a success flag and message with one JsonSku.
 */
namespace JsonDataClass.V2
{
    public class JsonSkuResponse
    {
        public string Message { get; set; }
        public JsonSku Sku { get; set; }
        public bool Success { get; set; }
    }
}

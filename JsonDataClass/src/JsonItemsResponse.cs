/*
 * Returns only a Success flag and a Message string.
 */
namespace JsonDataClass
{
    public class JsonItemsResponse
    {
        public string Message { get; set; }
        public bool Success { get; set; }
    }
}

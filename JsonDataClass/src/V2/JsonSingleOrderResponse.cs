/*
 * Holds a success flag, a message and one JsonOrder.
 */
namespace JsonDataClass.V2
{
    public class JsonSingleOrderResponse
    {
        public string Message { get; set; }
        public JsonOrder Order { get; set; }
        public bool Success { get; set; }
    }
}

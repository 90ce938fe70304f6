/*
 * Holds a success flag, a message and a single JsonRack.
 */
namespace JsonDataClass.V2
{
    public class JsonRackResponse
    {
        public string Message { get; set; }
        public JsonRack Rack { get; set; }
        public bool Success { get; set; }
    }
}

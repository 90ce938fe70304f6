/*
 * Holds a success flag, a message and one JsonSerial.
 */
namespace JsonDataClass.V2
{
    public class JsonSingleSerialResponse
    {
        public string Message { get; set; }
        public JsonSerial SerialNo { get; set; }
        public bool Success { get; set; }
    }
}

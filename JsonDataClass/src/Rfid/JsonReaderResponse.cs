/*
 * Success flag with Message text; same shape as JsonReadBack.
 */
namespace JsonDataClass.Rfid
{
    public class JsonReaderResponse
    {
        public string Message { get; set; }
        public bool Success { get; set; }
    }
}

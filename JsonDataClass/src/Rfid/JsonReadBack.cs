/*
 * Bare outcome made of a Success flag and Message text.
 */
namespace JsonDataClass.Rfid
{
    public class JsonReadBack
    {
        public string Message { get; set; }
        public bool Success { get; set; }
    }
}

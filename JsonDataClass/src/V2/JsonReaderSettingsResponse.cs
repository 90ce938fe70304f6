/*
 * Holds a success flag, a message and one JsonReaderSettings object.
 */
namespace JsonDataClass.V2
{
    public class JsonReaderSettingsResponse
    {
        public string Message { get; set; }
        public JsonReaderSettings ReaderSettings { get; set; }
        public bool Success { get; set; }
    }
}

using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    /// <summary>
    /// Returns Success, Message and SerialLists of JsonSyncItemSerialPelvilix elements; the list
    /// has no initializer and may be null.
    /// </summary>
    public class JsonSyncSerialPelvilixResponse
    {
        public string Message { get; set; }
        public List<JsonSyncItemSerialPelvilix> SerialLists { get; set; }
        public bool Success { get; set; }
    }
}

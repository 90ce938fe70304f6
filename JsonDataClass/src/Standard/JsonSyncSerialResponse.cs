using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    /// <summary>
    /// Returns JsonSyncItemSerial rows as SerialLists with Success and Message; the list may be
    /// null.
    /// </summary>
    public class JsonSyncSerialResponse
    {
        public string Message { get; set; }
        public List<JsonSyncItemSerial> SerialLists { get; set; }
        public bool Success { get; set; }
    }
}

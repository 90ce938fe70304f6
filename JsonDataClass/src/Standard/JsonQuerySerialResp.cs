using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    /// <summary>
    /// Returns JsonQuerySerialFormat rows with lower-case message and success fields; the list is
    /// null unless assigned.
    /// </summary>
    public class JsonQuerySerialResp
    {
        public List<JsonQuerySerialFormat> listing { get; set; }
        public string message { get; set; }
        public bool success { get; set; }
    }
}

using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    /// <summary>
    /// Returns JsonType entries as Types with Success and Message; Types may be null.
    /// </summary>
    public class JsonTypeResponse
    {
        public string Message { get; set; }
        public bool Success { get; set; }
        public List<JsonType> Types { get; set; }
    }
}

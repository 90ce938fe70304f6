using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    /// <summary>
    /// Pairs a Success flag and Message with a ZoneViewFormat list that starts empty, not null.
    /// </summary>
    public class JsonZoneListing
    {
        public string Message { get; set; }
        public bool Success { get; set; }
        public List<ZoneViewFormat> ZoneListing { get; set; } = new List<ZoneViewFormat>();
    }
}

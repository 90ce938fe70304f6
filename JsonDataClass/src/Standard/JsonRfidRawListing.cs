using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    /// <summary>
    /// Pairs a Success flag and Message with an RfidRawViewFormat list that starts empty rather
    /// than null.
    /// </summary>
    public class JsonRfidRawListing
    {
        public string Message { get; set; }
        public List<RfidRawViewFormat> RfidRawListing { get; set; } = new List<RfidRawViewFormat>();
        public bool Success { get; set; }
    }
}

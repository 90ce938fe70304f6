using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    /// <summary>
    /// Pairs a Success flag and Message with a WriteOffReasonViewFormat list that starts empty
    /// rather than null.
    /// </summary>
    public class JsonWriteOffReasonListing
    {
        public string Message { get; set; }
        public bool Success { get; set; }
        public List<WriteOffReasonViewFormat> WriteOffReasonListing { get; set; } = new List<WriteOffReasonViewFormat>();
    }
}

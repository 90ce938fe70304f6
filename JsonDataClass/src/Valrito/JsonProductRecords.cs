/*
 * Wraps a list of JsonRecord rows that starts empty rather than null.
 */
using System.Collections.Generic;

namespace JsonDataClass.Valrito
{
    public class JsonProductRecords
    {
        public List<JsonRecord> ProductRecords { get; set; } = new List<JsonRecord>();
    }
}

/*
 * Result envelope of a success flag, a message and JsonRecord rows. Unlike in JsonProductRecords,
 * Records starts null.
 */
using System.Collections.Generic;

namespace JsonDataClass.Valrito
{
    public class JsonProductResponse
    {
        public string Message { get; set; }
        public List<JsonRecord> Records { get; set; }
        public bool Success { get; set; }
    }
}

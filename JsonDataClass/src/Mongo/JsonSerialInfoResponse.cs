/*
 * Returns Success, a Message and serial info; Serials starts as an empty list, not null.
 */
using System.Collections.Generic;

namespace JsonDataClass.Mongo
{
    public class JsonSerialInfoResponse
    {
        public string Message { get; set; }
        public List<JsonDataClass.Sync.JsonSerialInfo> Serials { get; set; } = new List<JsonDataClass.Sync.JsonSerialInfo>();
        public bool Success { get; set; }
    }
}

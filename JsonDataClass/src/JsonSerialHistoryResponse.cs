/*
 * Returns Success, a Message and history details; the Details list starts empty, not null.
 */
using System.Collections.Generic;

namespace JsonDataClass
{
    public class JsonSerialHistoryResponse
    {
        public List<SerialHistories> Details { get; set; } = new List<SerialHistories>();
        public string Message { get; set; }
        public bool Success { get; set; }
    }
}

using System.Collections.Generic;

namespace JsonDataClass
{
    public class JsonSerialHistoryResponse
    {
        public List<SerialHistories> Details { get; set; }
        public string Message { get; set; }
        public bool Success { get; set; }
    }
}

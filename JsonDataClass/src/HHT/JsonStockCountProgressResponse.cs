/*
 * Stock count progress reply: total and pending quantities with the pending order serials, a
 * message and a success flag.
 */
using System.Collections.Generic;

namespace JsonDataClass.HHT
{
    public class JsonStockCountProgressResponse
    {
        public string Message { get; set; }
        public int PendingQty { get; set; }
        public List<JsonOrderSerial> PendingSerialList { get; set; }
        public bool Success { get; set; }
        public int TotalQty { get; set; }
    }
}

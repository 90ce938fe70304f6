using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    /// <summary>
    /// One delivery order line: DetailId as a long, DetailKey as an int, a decimal PendingQty, and
    /// a serial list that starts null.
    /// </summary>
    public class JsonSqlDeliveryOrderDetails
    {
        public long DetailId { get; set; }
        public decimal PendingQty { get; set; }
        public List<JsonSqlDeliveryOrderSerial> SerialList { get; set; }
        public int DetailKey { get; set; }
    }
}

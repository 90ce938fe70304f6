using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class JsonSqlDeliveryOrderDetails
    {
        public long DetailId { get; set; }
        public uint PendingQty { get; set; }
        public List<JsonSqlDeliveryOrderSerial> SerialList { get; set; }
    }
}

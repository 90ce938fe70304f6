/*
 * Transfer receiving request for a container, an order and a warehouse. OrderSerialList and
 * AcceptedInvalidSerialList are separate JsonOrderSerial lists, both null until assigned, and
 * HasIntegration is a plain flag.
 */
using System.Collections.Generic;

namespace JsonDataClass.Dorvanix.V2
{
    public class JsonTransferReceivingPosting
    {
        public List<JsonDataClass.HHT.JsonOrderSerial> AcceptedInvalidSerialList { get; set; }
        public string ContainerId { get; set; }
        public bool HasIntegration { get; set; }
        public ulong OrderId { get; set; }
        public string OrderNo { get; set; }
        public List<JsonDataClass.HHT.JsonOrderSerial> OrderSerialList { get; set; }
        public int WarehouseId { get; set; }
    }
}

/*
 * Outbound carton amendment holding a container, a signed OrderId, a warehouse id and the serials
 * as JsonOrderSerial rows.
 */
using System.Collections.Generic;

namespace JsonDataClass.Dorvanix.V2
{
    public class JsonOutboundCartonAmendPosting
    {
        public string ContainerId { get; set; }
        public long OrderId { get; set; }
        public List<JsonDataClass.HHT.JsonOrderSerial> Serials { get; set; }
        public int WarehouseId { get; set; }
    }
}

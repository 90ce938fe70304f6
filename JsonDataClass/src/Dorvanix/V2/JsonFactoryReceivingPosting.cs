/*
 * Receiving request for a container against an order, given by unsigned OrderId and by OrderNo, in
 * one warehouse, with SKU rows in Details.
 */
using System.Collections.Generic;

namespace JsonDataClass.Dorvanix.V2
{
    public class JsonFactoryReceivingPosting
    {
        public string ContainerId { get; set; }
        public List<JsonDataClass.HHT.JsonSKU> Details { get; set; }
        public ulong OrderId { get; set; }
        public string OrderNo { get; set; }
        public int WarehouseId { get; set; }
    }
}

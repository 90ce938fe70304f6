/*
 * Posted receiving request: SKU lines under one order id and one warehouse id.
 */
using System.Collections.Generic;

namespace JsonDataClass.HHT
{
    public class JsonReceivingPosting
    {
        public List<JsonSKU> Details { get; set; }
        public ulong OrderId { get; set; }
        public int WarehouseId { get; set; }
    }
}

/*
 * Posted picking request naming the picking, its container and the warehouse, with SKU lines as
 * Details.
 */
using System.Collections.Generic;

namespace JsonDataClass.HHT
{
    public class JsonPickingPosting
    {
        public List<JsonSKU> Details { get; set; }
        public int PickingContainerId { get; set; }
        public long PickingId { get; set; }
        public int WarehouseId { get; set; }
    }
}

/*
 * Unpick request listing item serials with the picking container id and warehouse id.
 */
using System.Collections.Generic;

namespace JsonDataClass.HHT
{
    public class JsonUnpickPosting
    {
        public List<JsonItemSerial> Details { get; set; }
        public int PickingContainerId { get; set; }
        public int WarehouseId { get; set; }
    }
}

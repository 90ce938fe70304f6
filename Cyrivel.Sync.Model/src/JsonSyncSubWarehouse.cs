/*
 * Envelope pairing a success flag and message with a j_sub_warehouse list, which the constructor
 * starts empty, not null.
 */
using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    public class JsonSyncSubWarehouse
    {
        public JsonSyncSubWarehouse()
        {
            SubWarehouses = new List<j_sub_warehouse>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_sub_warehouse> SubWarehouses { get; set; }
    }
}

/*
 * Envelope pairing a success flag and message with a j_warehouse_ext list, which the constructor
 * starts empty, not null.
 */
using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    public class JsonSyncWarehouseExt
    {
        public JsonSyncWarehouseExt()
        {
            WarehouseExts = new List<j_warehouse_ext>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_warehouse_ext> WarehouseExts { get; set; }
    }
}

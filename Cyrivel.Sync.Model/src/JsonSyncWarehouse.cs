/*
 * Envelope pairing a success flag and message with a j_warehouse list that the constructor starts
 * empty.
 */
using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    public class JsonSyncWarehouse
    {
        public JsonSyncWarehouse()
        {
            Warehouses = new List<j_warehouse>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_warehouse> Warehouses { get; set; }
    }
}

/*
 * Envelope pairing a success flag and message with a j_vehicle list that the constructor starts
 * empty.
 */
using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    public class JsonSyncVehicle
    {
        public JsonSyncVehicle()
        {
            Vehicles = new List<j_vehicle>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_vehicle> Vehicles { get; set; }
    }
}

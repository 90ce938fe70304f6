/*
 * Envelope pairing a success flag and message with a j_vehicle_ext list, which the constructor
 * starts empty, not null.
 */
using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    public class JsonSyncVehicleExt
    {
        public JsonSyncVehicleExt()
        {
            VehicleExts = new List<j_vehicle_ext>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_vehicle_ext> VehicleExts { get; set; }
    }
}

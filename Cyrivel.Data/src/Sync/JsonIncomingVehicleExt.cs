/*
 * Carries a Success flag, a Message and a list of a_vehicle_ext rows, which the constructor sets
 * empty so a new instance is non-null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingVehicleExt
    {
        public JsonIncomingVehicleExt()
        {
            VehicleExts = new List<a_vehicle_ext>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_vehicle_ext> VehicleExts { get; set; }
    }
}

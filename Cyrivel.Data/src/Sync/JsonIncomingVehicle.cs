/*
 * Pairs a Success flag and a Message with a list of a_vehicle rows; the constructor starts that
 * list empty, not null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingVehicle
    {
        public JsonIncomingVehicle()
        {
            Vehicles = new List<a_vehicle>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_vehicle> Vehicles { get; set; }
    }
}

/*
 * Wraps the Vehicles list, which is null until assigned.
 */
using System.Collections.Generic;

namespace JsonDataClass
{
    public class JsonVehicle
    {
        public List<JsonDataClass.Standard.VehicleFormat> Vehicles { get; set; }
    }
}

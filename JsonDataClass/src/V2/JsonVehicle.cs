/*
 * Pairs a vehicle number with its list of VehicleEpc strings.
 */
using System.Collections.Generic;

namespace JsonDataClass.V2
{
    public class JsonVehicle
    {
        public List<string> VehicleEpc { get; set; }
        public string VehicleNo { get; set; }
    }
}

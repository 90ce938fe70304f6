using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class JsonVehicleListing
    {
        public string Message { get; set; }
        public bool Success { get; set; }
        public List<string> VehicleListing { get; set; }
    }
}

using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    /// <summary>
    /// Pairs a Success flag and Message with a VehicleViewFormat list that starts empty rather than
    /// null.
    /// </summary>
    public class JsonVehicleListing
    {
        public string Message { get; set; }
        public bool Success { get; set; }
        public List<VehicleViewFormat> VehicleListing { get; set; } = new List<VehicleViewFormat>();
    }
}

/*
 * Holds the code and description used to define a vehicle.
 */
namespace JsonDataClass.Standard
{
    public class VehicleFormat
    {
        public string Code { get; set; }
        public string Description { get; set; }
    }
}

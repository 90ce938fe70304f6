/*
 * Holds the code, country and description used to define a region.
 */
namespace JsonDataClass.Standard
{
    public class RegionFormat
    {
        public string Code { get; set; }
        public string Country { get; set; }
        public string Description { get; set; }
    }
}

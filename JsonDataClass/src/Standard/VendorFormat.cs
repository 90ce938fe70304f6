/*
 * Holds the code and description used to define a vendor.
 */
namespace JsonDataClass.Standard
{
    public class VendorFormat
    {
        public string Code { get; set; }
        public string Description { get; set; }
    }
}

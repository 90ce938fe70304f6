/*
 * Names a vendor by its AccNo and CompanyName strings.
 */
namespace JsonDataClass
{
    public class JsonVendorListVendor
    {
        public string AccNo { get; set; }
        public string CompanyName { get; set; }
    }
}

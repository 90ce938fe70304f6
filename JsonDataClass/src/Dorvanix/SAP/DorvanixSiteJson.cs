/*
 * Short site entry with a name, site code and store brand.
 */
namespace JsonDataClass.Dorvanix.SAP
{
    public class DorvanixSiteJson
    {
        public string Name { get; set; }
        public string Site_code { get; set; }
        public string Store_brand { get; set; }
    }
}

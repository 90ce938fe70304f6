/*
 * Wraps the short site entries in Site_list, which starts null.
 */
namespace JsonDataClass.Dorvanix.SAP
{
    public class DorvanixSiteListJson
    {
        public System.Collections.Generic.List<DorvanixSiteJson> Site_list { get; set; }
    }
}

/*
 * Sub-location code and description filed under a StoreCode.
 */
namespace JsonDataClass.Pelvilix
{
    public class PelvilixJsonSubLocationMaster
    {
        public string StoreCode { get; set; }
        public string SubLocationCode { get; set; }
        public string SubLocationDesc { get; set; }
    }
}

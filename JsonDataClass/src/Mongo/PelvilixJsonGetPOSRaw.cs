/*
 * Asks for POS data by POS id, reference and store code.
 */
namespace JsonDataClass.Mongo
{
    public class PelvilixJsonGetPOSRaw
    {
        public string PosId { get; set; }
        public string RefNo { get; set; }
        public string StoreCode { get; set; }
    }
}

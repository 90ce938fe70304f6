/*
 * Same fields as POSRawRespDetails plus PosId and StoreCode, so each row also carries both of
 * those identifiers.
 */
namespace JsonDataClass.Pelvilix
{
    public class POSRawRespDetails_V2
    {
        public string EPC { get; set; }
        public string ItemCode { get; set; }
        public string PosId { get; set; }
        public int Quantity { get; set; }
        public string StoreCode { get; set; }
    }
}

/*
 * Item line with EPC and ItemCode; Quantity is decimal here, unlike the integer in
 * POSRawRespDetails.
 */
namespace JsonDataClass.Pelvilix
{
    public class PelvilixJsonPOSUpdateDetail
    {
        public string EPC { get; set; }
        public string ItemCode { get; set; }
        public decimal Quantity { get; set; }
    }
}

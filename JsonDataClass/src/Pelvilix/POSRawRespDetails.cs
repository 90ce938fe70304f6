/*
 * Per-item row pairing an EPC string and ItemCode with an integer Quantity.
 */
namespace JsonDataClass.Pelvilix
{
    public class POSRawRespDetails
    {
        public string EPC { get; set; }
        public string ItemCode { get; set; }
        public int Quantity { get; set; }
    }
}

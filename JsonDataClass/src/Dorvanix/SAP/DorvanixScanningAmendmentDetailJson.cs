/*
 * One amended scan line. CartonID is a string here and ScannedQty is a signed int, unlike the
 * outbound scan line.
 */
namespace JsonDataClass.Dorvanix.SAP
{
    public class DorvanixScanningAmendmentDetailJson
    {
        public string CartonID { get; set; }
        public string OrderLineNumber { get; set; }
        public int ScannedQty { get; set; }
        public string Sku { get; set; }
        public string UOM { get; set; }
    }
}

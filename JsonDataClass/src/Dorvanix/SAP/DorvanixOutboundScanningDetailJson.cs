/*
 * One outbound scanned line. CartonID is a long here and ScannedQty is a uint, so the quantity
 * cannot be negative.
 */
namespace JsonDataClass.Dorvanix.SAP
{
    public class DorvanixOutboundScanningDetailJson
    {
        public long CartonID { get; set; }
        public string OrderLineNumber { get; set; }
        public uint ScannedQty { get; set; }
        public string Sku { get; set; }
        public string UOM { get; set; }
    }
}

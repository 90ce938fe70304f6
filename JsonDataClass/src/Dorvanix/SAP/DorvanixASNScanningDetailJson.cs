/*
 * Carries one scanned carton line: its line number, carton, SKU, unit and the integer quantity
 * received.
 */
namespace JsonDataClass.Dorvanix.SAP
{
    public class DorvanixASNScanningDetailJson
    {
        public string AsnLineNumber { get; set; }
        public string CartonID { get; set; }
        public int ReceiptQty { get; set; }
        public string Sku { get; set; }
        public string UOM { get; set; }
    }
}

/*
 * One ASN line, with line number, SKU, unit of measure and a decimal quantity.
 */
namespace JsonDataClass.Dorvanix.SAP
{
    public class DorvanixASNDetailJson
    {
        public string AsnLineNumber { get; set; }
        public decimal Qty { get; set; }
        public string Sku { get; set; }
        public string UOM { get; set; }
    }
}

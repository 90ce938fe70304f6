/*
 * Per-SKU quantity, with no line number or unit of measure.
 */
namespace JsonDataClass.Dorvanix.SAP
{
    public class DorvanixASNItemDetailJson
    {
        public decimal Qty { get; set; }
        public string Sku { get; set; }
    }
}

/*
 * One NonRFIDGI detail line with its order line number, SKU and decimal quantity.
 */
namespace JsonDataClass.Dorvanix.SAP
{
    public class DorvanixNonRFIDGIDetailJson
    {
        public string OrderLineNumber { get; set; }
        public decimal Qty { get; set; }
        public string Sku { get; set; }
    }
}

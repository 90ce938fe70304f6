/*
 * One outbound order line with its line number, SKU and integer quantity.
 */
namespace JsonDataClass.Dorvanix.SAP
{
    public class DorvanixOutboundOrderDetailJson
    {
        public string OrderLineNumber { get; set; }
        public int Qty { get; set; }
        public string Sku { get; set; }
    }
}

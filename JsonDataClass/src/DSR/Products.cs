/*
 * One product line on an order, with EPC code, decimal quantity and SKU code.
 */
namespace JsonDataClass.DSR
{
    public class Products
    {
        public string epcCode { get; set; }
        public decimal quantity { get; set; }
        public string skuCode { get; set; }
    }
}

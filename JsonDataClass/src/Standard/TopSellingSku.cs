/*
 * Pairs an item's code and id with a decimal quantity.
 */
namespace JsonDataClass.Standard
{
    public class TopSellingSku
    {
        public string Code { get; set; }
        public int ItemMasterId { get; set; }
        public decimal Qty { get; set; }
    }
}

/*
 * Describes one item in a stock bucket by its code, description and id, with its minimum stock
 * level and current balance.
 */
namespace JsonDataClass.Standard
{
    public class StockSummaryDetailItem
    {
        public string Code { get; set; }
        public string Description { get; set; }
        public int ItemMasterId { get; set; }
        public decimal MinStockLevel { get; set; }
        public decimal StockBalance { get; set; }
    }
}

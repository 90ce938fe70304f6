/*
 * Holds one item's stock balance against its minimum stock level, with a percentage and a color
 * string for display.
 */
namespace JsonDataClass.Standard
{
    public class ReplenishmentDetail
    {
        public string Code { get; set; }
        public string Description { get; set; }
        public int ItemMasterId { get; set; }
        public decimal MinStockLevel { get; set; }
        public decimal StockBalance { get; set; }
        public string StockLevelColor { get; set; }
        public decimal StockLevelPercentage { get; set; }
    }
}

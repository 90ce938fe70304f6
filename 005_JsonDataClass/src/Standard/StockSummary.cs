namespace JsonDataClass.Standard
{
    public class StockSummary
    {
        public StockSummaryAgingStock AgingStock { get; set; }
        public StockSummaryInStock InStock { get; set; }
        public StockSummaryLowStock LowStock { get; set; }
        public StockSummaryOutOfStock OutOfStock { get; set; }
    }
}

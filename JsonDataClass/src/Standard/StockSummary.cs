/*
 * Groups four stock buckets, each created when the summary is built, so a new summary has no null
 * bucket.
 */
namespace JsonDataClass.Standard
{
    public class StockSummary
    {
        public StockSummaryAgingStock AgingStock { get; set; } = new StockSummaryAgingStock();
        public StockSummaryInStock InStock { get; set; } = new StockSummaryInStock();
        public StockSummaryLowStock LowStock { get; set; } = new StockSummaryLowStock();
        public StockSummaryOutOfStock OutOfStock { get; set; } = new StockSummaryOutOfStock();
    }
}

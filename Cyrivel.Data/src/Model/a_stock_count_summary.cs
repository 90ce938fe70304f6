/*
 * Keeps totals for one stock count: SKU counts, SKUs with variance, and system against counted
 * package and quantity sums. These are plain fields, so changing child rows does not update them.
 */
namespace Cyrivel.Data.Model
{
    public partial class a_stock_count_summary
    {
        public long StockCountSummaryId { get; set; }
        public long StockCountId { get; set; }
        public int TotalSKU { get; set; }
        public int TotalSKUWithVariance { get; set; }
        public int TotalSystemPackage { get; set; }
        public decimal TotalSystemQty { get; set; }
        public int TotalCountedPackage { get; set; }
        public decimal TotalCountedQty { get; set; }
    
        public virtual a_stock_count a_stock_count { get; set; }
    }
}

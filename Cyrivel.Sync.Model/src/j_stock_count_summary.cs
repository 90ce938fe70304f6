/*
 * Plain totals row for one StockCountId: SKU counts, and system versus counted totals for packages
 * and quantities. All figures are non-nullable and read 0 when unset; this class stores them and
 * does not compute any of them.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Cyrivel.Sync.Model
{
    public class j_stock_count_summary
    {
        public long StockCountSummaryId { get; set; }

        public long StockCountId { get; set; }

        public int TotalSKU { get; set; }

        public int TotalSKUWithVariance { get; set; }

        public int TotalSystemPackage { get; set; }

        public decimal TotalSystemQty { get; set; }

        public int TotalCountedPackage { get; set; }

        public decimal TotalCountedQty { get; set; }
    }
}

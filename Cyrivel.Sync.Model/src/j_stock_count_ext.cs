/*
 * Plain custom-field value row for a stock count, keyed by StockCountId and CustomFieldDetailId,
 * with one nullable slot per value type; the class does not check which slot is filled.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Cyrivel.Sync.Model
{
    public class j_stock_count_ext
    {
        public long StockCountExtId { get; set; }

        public long StockCountId { get; set; }

        public int CustomFieldDetailId { get; set; }
        public string StringValue { get; set; }

        public decimal? IntValue { get; set; }

        public DateTime? DateTimeValue { get; set; }

        public bool? BitValue { get; set; }
    }
}

/*
 * Plain custom-field value row for a stock count parameter, keyed by StockCountParameterId and
 * CustomFieldDetailId, with separate nullable string, decimal, date and boolean slots.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Cyrivel.Sync.Model
{
    public class j_stock_count_parameter_ext
    {
        public long StockCountParameterExtId { get; set; }

        public long StockCountParameterId { get; set; }

        public int CustomFieldDetailId { get; set; }
        public string StringValue { get; set; }
        public decimal? IntValue { get; set; }
        public DateTime? DateTimeValue { get; set; }
        public bool? BitValue { get; set; }
    }
}

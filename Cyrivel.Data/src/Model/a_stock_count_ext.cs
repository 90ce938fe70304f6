/*
 * Attaches one custom field value to a stock count, linking StockCountId to CustomFieldDetailId,
 * and offers four typed value slots; this class does not decide which slot is filled.
 */
namespace Cyrivel.Data.Model
{
    using System;
    
    public partial class a_stock_count_ext
    {
        public long StockCountExtId { get; set; }
        public long StockCountId { get; set; }
        public int CustomFieldDetailId { get; set; }
        public string StringValue { get; set; }
        /// <summary>
        /// IntValue is decimal?, so it also holds fractions such as 0.75.
        /// </summary>
        public Nullable<decimal> IntValue { get; set; }
        public Nullable<System.DateTime> DateTimeValue { get; set; }
        public Nullable<bool> BitValue { get; set; }
    
        public virtual a_custom_field_detail a_custom_field_detail { get; set; }
        public virtual a_stock_count a_stock_count { get; set; }
    }
}

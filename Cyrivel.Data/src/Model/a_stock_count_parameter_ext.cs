/*
 * Attaches one custom field value to a stock count parameter by StockCountParameterId and
 * CustomFieldDetailId, using the same four typed slots as a_stock_count_ext.
 */
namespace Cyrivel.Data.Model
{
    using System;
    
    public partial class a_stock_count_parameter_ext
    {
        public long StockCountParameterExtId { get; set; }
        public long StockCountParameterId { get; set; }
        public int CustomFieldDetailId { get; set; }
        public string StringValue { get; set; }
        /// <summary>
        /// All four value slots are nullable, so a row may leave any of them unset.
        /// </summary>
        public Nullable<decimal> IntValue { get; set; }
        public Nullable<System.DateTime> DateTimeValue { get; set; }
        public Nullable<bool> BitValue { get; set; }
    
        public virtual a_custom_field_detail a_custom_field_detail { get; set; }
        public virtual a_stock_count_parameter a_stock_count_parameter { get; set; }
    }
}

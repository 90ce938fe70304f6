/*
 * Stores one dated log row for a warehouse summary. It holds a Count and three values, plus a
 * matching set of BF-prefixed count and values and an optional BFFromDate.
 */
namespace Cyrivel.Data.Model
{
    using System;
    
    public partial class a_warehouse_summary_log
    {
        public int WarehouseSummaryLogId { get; set; }
        public int WarehouseSummaryId { get; set; }
        public System.DateTime Date { get; set; }
        public decimal Count { get; set; }
        public decimal Value { get; set; }
        public decimal Value2 { get; set; }
        public decimal Value3 { get; set; }
        /// <summary>
        /// BFFromDate is nullable while the four BF amounts are not, so a row without that date
        /// still carries BF figures, which default to 0.
        /// </summary>
        public Nullable<System.DateTime> BFFromDate { get; set; }
        public decimal BFCount { get; set; }
        public decimal BFValue { get; set; }
        public decimal BFValue2 { get; set; }
        public decimal BFValue3 { get; set; }
        public bool IsActive { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
    
        public virtual a_warehouse_summary a_warehouse_summary { get; set; }
    }
}

/*
 * Records a dated count for one bin summary, together with a brought-forward count and the
 * optional date it was carried from.
 */
namespace Cyrivel.Data.Model
{
    using System;

    public class a_bin_summary_log
    {
        public int BinSummaryLogId { get; set; }
        public int BinSummaryId { get; set; }
        public System.DateTime Date { get; set; }
        public decimal Count { get; set; }
        public Nullable<System.DateTime> BFFromDate { get; set; }
        /// <summary>
        /// BFCount is required while BFFromDate is nullable, so a row can carry a brought-forward
        /// count with no from-date.
        /// </summary>
        public decimal BFCount { get; set; }
        public bool IsActive { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }

        public virtual a_bin_summary a_bin_summary { get; set; }
    }
}

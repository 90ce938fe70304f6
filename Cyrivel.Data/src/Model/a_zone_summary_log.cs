/*
 * Entity for one dated log entry of a zone summary, recording a count alongside a brought-forward
 * count and an optional brought-forward start date.
 */
namespace Cyrivel.Data.Model
{
    using System;
    
    public partial class a_zone_summary_log
    {
        public int ZoneSummaryLogId { get; set; }
        public int ZoneSummaryId { get; set; }
        public System.DateTime Date { get; set; }
        public decimal Count { get; set; }
        /// <summary>
        /// The start date is nullable but BFCount is not, so an unset brought-forward count reads
        /// as zero rather than missing.
        /// </summary>
        public Nullable<System.DateTime> BFFromDate { get; set; }
        public decimal BFCount { get; set; }
        public bool IsActive { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
    
        public virtual a_zone_summary a_zone_summary { get; set; }
    }
}

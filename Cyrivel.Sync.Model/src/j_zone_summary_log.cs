/*
 * A plain data record with no logic, pointing back to one zone summary through ZoneSummaryId and
 * holding the count for a single Date.
 */
using System;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Daily count of a zone summary, with the count brought forward.
    /// </summary>
    public class j_zone_summary_log
    {
        public j_zone_summary_log()
        {
        }

        public int ZoneSummaryLogId { get; set; }
        public int ZoneSummaryId { get; set; }
        public System.DateTime Date { get; set; }
        public decimal Count { get; set; }
        public Nullable<System.DateTime> BFFromDate { get; set; }
        /// <summary>
        /// BFFromDate may be null but BFCount is not nullable, so an unset brought-forward count
        /// reads as zero.
        /// </summary>
        public decimal BFCount { get; set; }
        public bool IsActive { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
    }
}

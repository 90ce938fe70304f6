/*
 * Dated entry for a summary row, linked by ItemMasterSummaryId, holding the Count for that Date
 * plus a BFCount and an optional BFFromDate, with an active flag and created and updated dates.
 */
using System;

namespace Cyrivel.Sync.Model
{
    public class j_item_master_summary_log
    {
        public j_item_master_summary_log() { }

        public int ItemMasterSummaryLogId { get; set; }
        public int ItemMasterSummaryId { get; set; }
        public DateTime Date { get; set; }
        public decimal Count { get; set; }
        public DateTime? BFFromDate { get; set; }
        public decimal BFCount { get; set; }
        public bool IsActive { get; set; }
        public DateTime CreatedDate { get; set; }
        public DateTime? UpdatedDate { get; set; }
    }
}

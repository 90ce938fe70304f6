/*
 * Dated entry for a j_bin_summary row, holding a Count for Date plus a BFCount with an optional
 * BFFromDate; no link between the two counts is computed here.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Cyrivel.Sync.Model
{
    public class j_bin_summary_log
    {
        public int BinSummaryLogId { get; set; }
        public int BinSummaryId { get; set; }
        public System.DateTime Date { get; set; }
        public decimal Count { get; set; }
        public Nullable<System.DateTime> BFFromDate { get; set; }
        public decimal BFCount { get; set; }
        public bool IsActive { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
    }
}

/*
 * Plain record of a count per bin, item and item unit of measure; Count is a decimal so fractional
 * quantities are kept, and j_bin_summary_log rows refer back through BinSummaryId.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Cyrivel.Sync.Model
{
    public class j_bin_summary
    {
        public j_bin_summary()
        {
        }

        public int BinSummaryId { get; set; }
        public int BinId { get; set; }
        public int ItemMasterId { get; set; }
        public int ItemUomId { get; set; }
        public decimal Count { get; set; }
        public bool IsActive { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
    }
}

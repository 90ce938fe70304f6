/*
 * Keeps a decimal Count for one ItemMasterId and ItemUomId pair within a company, with an active
 * flag, created and updated dates, and a nullable LastAlert date.
 */
using System;

namespace Cyrivel.Sync.Model
{
    public class j_item_master_summary
    {
        public j_item_master_summary() { }

        public int ItemMasterSummaryId { get; set; }
        public int CompanyId { get; set; }
        public int ItemMasterId { get; set; }
        public int ItemUomId { get; set; }
        public decimal Count { get; set; }
        public bool IsActive { get; set; }
        public DateTime CreatedDate { get; set; }
        public DateTime? UpdatedDate { get; set; }
        public DateTime? LastAlert { get; set; }
    }
}

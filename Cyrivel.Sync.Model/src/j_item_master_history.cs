using System;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// One change made to an item, by type, kept as a log with who made it and when.
    /// </summary>
    public class j_item_master_history
    {
        public j_item_master_history()
        {
        }

        public int ItemMasterHistoryId { get; set; }
        public int ItemMasterId { get; set; }
        public string TranType { get; set; }
        public string Description { get; set; }
        public string Remark { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
    }
}

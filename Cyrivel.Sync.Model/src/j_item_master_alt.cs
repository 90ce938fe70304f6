using System;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Alternative code of an item, so an item can be found by another code.
    /// </summary>
    public class j_item_master_alt
    {
        public j_item_master_alt()
        {
        }

        public int ItemMasterAltId { get; set; }
        public int ItemMasterId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public string Remark { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
    }
}

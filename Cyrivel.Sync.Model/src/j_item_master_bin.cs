/*
 * Links one item to one bin by the int ItemMasterId and BinId, with an IsActive flag and created,
 * updated and deactivated by and date fields.
 */
using System;

namespace Cyrivel.Sync.Model
{
    public class j_item_master_bin
    {
        public int ItemMasterBinId { get; set; }
        public int ItemMasterId { get; set; }
        public int BinId { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedDate { get; set; }
        public int? UpdatedBy { get; set; }
        public DateTime? UpdatedDate { get; set; }
        public int? DeactivatedBy { get; set; }
        public DateTime? DeactivatedDate { get; set; }
        public j_item_master_bin() 
        { }
    }
}

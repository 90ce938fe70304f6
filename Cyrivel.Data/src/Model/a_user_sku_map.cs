/*
 * Maps a user to an item master record, with creation audit fields and virtual references to the
 * item and two user records.
 */
namespace Cyrivel.Data.Model
{
    using System;
    
    public partial class a_user_sku_map
    {
        public int UserSkuMapId { get; set; }
        public int UserId { get; set; }
        public int ItemMasterId { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
    
        public virtual a_item_master a_item_master { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
    }
}

/*
 * Links an item to a zone by their ids and records who created the link and when; unlike the
 * warehouse map, its key is an int.
 */
namespace Cyrivel.Data.Model
{
    using System;
    
    public class a_sku_zone_map
    {
        public int SkuZoneMapId { get; set; }
        public int ItemMasterId { get; set; }
        public int ZoneId { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
    
        public virtual a_item_master a_item_master { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_zone a_zone { get; set; }
    }
}

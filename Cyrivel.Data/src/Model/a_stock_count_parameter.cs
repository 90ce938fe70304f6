/*
 * Holds one scoping rule for a stock count. The rule narrows the count by Type and by an optional
 * zone, bin, item, unit, group, subgroups, transaction date range, virtual zone and assigned user.
 * Each id has a matching virtual reference. Custom field values for the rule live in the ext
 * collection, which the constructor starts empty.
 */
namespace Cyrivel.Data.Model
{
    using System;
    using System.Collections.Generic;
    
    public partial class a_stock_count_parameter
    {
        public a_stock_count_parameter()
        {
            this.a_stock_count_parameter_ext = new HashSet<a_stock_count_parameter_ext>();
        }
    
        public long StockCountParameterId { get; set; }
        public long StockCountId { get; set; }
        public string Type { get; set; }
        /// <summary>
        /// ZoneID is spelled with a capital D, unlike BinId, so code that looks properties up by
        /// name must use it as written.
        /// </summary>
        public Nullable<int> ZoneID { get; set; }
        public Nullable<int> BinId { get; set; }
        public Nullable<int> ItemMasterId { get; set; }
        public Nullable<int> ItemUomId { get; set; }
        public Nullable<int> ItemGroupId { get; set; }
        /// <summary>
        /// TranStart and TranEnd are each nullable, so either end of the range can be open; nothing
        /// here checks that TranStart comes before TranEnd.
        /// </summary>
        public Nullable<System.DateTime> TranStart { get; set; }
        public Nullable<System.DateTime> TranEnd { get; set; }
        public Nullable<int> AssignedUser { get; set; }
        public string VirtualZone { get; set; }
        public Nullable<int> SubGroupId { get; set; }
        public Nullable<int> SubGroup2Id { get; set; }
    
        public virtual a_bin a_bin { get; set; }
        public virtual a_item_group a_item_group { get; set; }
        public virtual a_item_master a_item_master { get; set; }
        public virtual a_item_sub_group a_item_sub_group { get; set; }
        public virtual a_item_sub_group2 a_item_sub_group2 { get; set; }
        public virtual a_item_uom a_item_uom { get; set; }
        public virtual a_stock_count a_stock_count { get; set; }
        public virtual ICollection<a_stock_count_parameter_ext> a_stock_count_parameter_ext { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_zone a_zone { get; set; }
    }
}

/*
 * Defines a company's item brand by code and description, with active state and audit user ids and
 * times. It links to its extension values, the item masters of that brand, warehouses, and
 * warehouse-brand map rows.
 */
using System;
using System.Collections.Generic;

namespace Cyrivel.Data.Model
{
    public class a_item_brand
    {
        public a_item_brand()
        {
            this.a_item_brand_ext = new HashSet<a_item_brand_ext>();
            this.a_item_master = new HashSet<a_item_master>();
            this.a_warehouse = new HashSet<a_warehouse>();
            // Brands reach warehouses both through the direct a_warehouse set and through
            // a_warehouse_brand_map rows; these are separate sets, so adding to one does not add
            // to the other.
            this.a_warehouse_brand_map = new HashSet<a_warehouse_brand_map>();
        }

        public int ItemBrandId { get; set; }
        public int CompanyId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
        public virtual a_company a_company { get; set; }
        public virtual ICollection<a_item_brand_ext> a_item_brand_ext { get; set; }
        public virtual ICollection<a_item_master> a_item_master { get; set; }
        public virtual ICollection<a_warehouse> a_warehouse { get; set; }
        public virtual ICollection<a_warehouse_brand_map> a_warehouse_brand_map { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
    }
}

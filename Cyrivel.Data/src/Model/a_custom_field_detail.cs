/*
 * Holds one field definition under a parent a_custom_field (CustomFieldId): its FieldName, an int
 * FieldType code, flags for compulsory, displayed, active and prevent-deactivate, and who created,
 * updated or deactivated it and when. Many entity kinds (bins, companies, customers, orders,
 * pickings, stock counts, users, vehicles, zones and others) have an ext class whose rows point
 * back here through CustomFieldDetailId. This class exposes one collection per kind, so one
 * definition can be traced to every value stored for it. The constructor starts each of those
 * collections as an empty HashSet, so a new instance can be filled or enumerated before it is
 * saved.
 */
using System;
using System.Collections.Generic;

namespace Cyrivel.Data.Model
{
    public partial class a_custom_field_detail
    {
        /// <summary>
        /// Creates all 32 ext collections as empty sets. A collection property left out here would
        /// be null on a new instance, and code that calls Add on it would throw a
        /// NullReferenceException. Each collection property declared below needs its own line here.
        /// </summary>
        public a_custom_field_detail()
        {
            this.a_bin_ext = new HashSet<a_bin_ext>();
            this.a_company_ext = new HashSet<a_company_ext>();
            this.a_item_brand_ext = new HashSet<a_item_brand_ext>();
            this.a_receiving_detail_ext = new HashSet<a_receiving_detail_ext>();
            this.a_customer_ext = new HashSet<a_customer_ext>();
            this.a_delivery_order_ext = new HashSet<a_delivery_order_ext>();
            this.a_discrepancy_detail_ext = new HashSet<a_discrepancy_detail_ext>();
            this.a_discrepancy_ext = new HashSet<a_discrepancy_ext>();
            this.a_disposal_ext = new HashSet<a_disposal_ext>();
            this.a_dispose_reason_ext = new HashSet<a_dispose_reason_ext>();
            this.a_entity_ext = new HashSet<a_entity_ext>();
            this.a_entity_group_ext = new HashSet<a_entity_group_ext>();
            this.a_item_group_ext = new HashSet<a_item_group_ext>();
            this.a_item_master_alt_ext = new HashSet<a_item_master_alt_ext>();
            this.a_item_master_ext = new HashSet<a_item_master_ext>();
            this.a_item_uom_ext = new HashSet<a_item_uom_ext>();
            this.a_notification_ext = new HashSet<a_notification_ext>();
            this.a_order_detail_ext = new HashSet<a_order_detail_ext>();
            this.a_order_ext = new HashSet<a_order_ext>();
            this.a_packing_ext = new HashSet<a_packing_ext>();
            this.a_picking_detail_ext = new HashSet<a_picking_detail_ext>();
            this.a_picking_ext = new HashSet<a_picking_ext>();
            this.a_receiving_ext = new HashSet<a_receiving_ext>();
            this.a_region_ext = new HashSet<a_region_ext>();
            this.a_stock_count_ext = new HashSet<a_stock_count_ext>();
            this.a_stock_count_parameter_ext = new HashSet<a_stock_count_parameter_ext>();
            this.a_user_ext = new HashSet<a_user_ext>();
            this.a_vehicle_ext = new HashSet<a_vehicle_ext>();
            this.a_vendor_ext = new HashSet<a_vendor_ext>();
            this.a_warehouse_ext = new HashSet<a_warehouse_ext>();
            this.a_write_off_ext = new HashSet<a_write_off_ext>();
            this.a_zone_ext = new HashSet<a_zone_ext>();
        }
    
        /// <summary>
        /// Key of this definition; each ext row stores it in its own CustomFieldDetailId column to
        /// say which field its value belongs to.
        /// </summary>
        public int CustomFieldDetailId { get; set; }
        /// <summary>
        /// Points to the parent definition exposed through the a_custom_field reference below.
        /// </summary>
        public int CustomFieldId { get; set; }
        public string FieldName { get; set; }
        /// <summary>
        /// Kept apart from IsActive; this class does not enforce it, so code that deactivates a
        /// field has to check it itself.
        /// </summary>
        public bool PreventDeactivate { get; set; }
        /// <summary>
        /// A plain int code with no enum in this class; ext rows store their value in separate
        /// string, decimal, date and bool columns.
        /// </summary>
        public int FieldType { get; set; }
        public bool IsCompulsory { get; set; }
        public bool ToDisplay { get; set; }
        public bool IsActive { get; set; }
        /// <summary>
        /// CreatedBy and CreatedDate are non-nullable, so they must be given on insert; the Updated
        /// and Deactivated pairs below are nullable and may be left empty.
        /// </summary>
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
    
        /// <summary>
        /// One collection per entity kind, each holding that kind's ext rows whose
        /// CustomFieldDetailId equals this definition's key.
        /// </summary>
        public virtual ICollection<a_bin_ext> a_bin_ext { get; set; }
        public virtual ICollection<a_company_ext> a_company_ext { get; set; }
        public virtual a_custom_field a_custom_field { get; set; }
        public virtual ICollection<a_item_brand_ext> a_item_brand_ext { get; set; }
        public virtual ICollection<a_receiving_detail_ext> a_receiving_detail_ext { get; set; }
        public virtual ICollection<a_customer_ext> a_customer_ext { get; set; }
        public virtual ICollection<a_delivery_order_ext> a_delivery_order_ext { get; set; }
        public virtual ICollection<a_discrepancy_detail_ext> a_discrepancy_detail_ext { get; set; }
        public virtual ICollection<a_discrepancy_ext> a_discrepancy_ext { get; set; }
        public virtual ICollection<a_disposal_ext> a_disposal_ext { get; set; }
        public virtual ICollection<a_dispose_reason_ext> a_dispose_reason_ext { get; set; }
        public virtual ICollection<a_entity_ext> a_entity_ext { get; set; }
        public virtual ICollection<a_entity_group_ext> a_entity_group_ext { get; set; }
        public virtual ICollection<a_item_group_ext> a_item_group_ext { get; set; }
        public virtual ICollection<a_item_master_alt_ext> a_item_master_alt_ext { get; set; }
        public virtual ICollection<a_item_master_ext> a_item_master_ext { get; set; }
        public virtual ICollection<a_item_uom_ext> a_item_uom_ext { get; set; }
        public virtual ICollection<a_notification_ext> a_notification_ext { get; set; }
        public virtual ICollection<a_order_detail_ext> a_order_detail_ext { get; set; }
        public virtual ICollection<a_order_ext> a_order_ext { get; set; }
        public virtual ICollection<a_packing_ext> a_packing_ext { get; set; }
        public virtual ICollection<a_picking_detail_ext> a_picking_detail_ext { get; set; }
        public virtual ICollection<a_picking_ext> a_picking_ext { get; set; }
        public virtual ICollection<a_receiving_ext> a_receiving_ext { get; set; }
        public virtual ICollection<a_region_ext> a_region_ext { get; set; }
        public virtual ICollection<a_stock_count_ext> a_stock_count_ext { get; set; }
        public virtual ICollection<a_stock_count_parameter_ext> a_stock_count_parameter_ext { get; set; }
        public virtual ICollection<a_user_ext> a_user_ext { get; set; }
        public virtual ICollection<a_vehicle_ext> a_vehicle_ext { get; set; }
        public virtual ICollection<a_vendor_ext> a_vendor_ext { get; set; }
        public virtual ICollection<a_warehouse_ext> a_warehouse_ext { get; set; }
        public virtual ICollection<a_write_off_ext> a_write_off_ext { get; set; }
        public virtual ICollection<a_zone_ext> a_zone_ext { get; set; }
        /// <summary>
        /// Three user references sit beside the three ...By ids (CreatedBy, UpdatedBy,
        /// DeactivatedBy); their names do not show which id each one follows, so do not assume the
        /// numeric suffix follows field order.
        /// </summary>
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
    }
}

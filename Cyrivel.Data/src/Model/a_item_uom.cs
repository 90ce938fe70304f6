/*
 * Describes one unit of measure defined for an item master within a company. It has a code and
 * description, flags for base, default inbound, default outbound and default display use, a
 * decimal Multiplier, optional dimensions and weight, and audit fields for creation, update and
 * deactivation. Its many collections hold the records of other kinds that refer to this unit, from
 * stock summaries and serials to order, receiving, stock count, cost, price, barcode and wave
 * picking lines.
 */
namespace Cyrivel.Data.Model
{
    using System;
    using System.Collections.Generic;
    
    public partial class a_item_uom
    {
        public a_item_uom()
        {
            // All 17 collection properties are set to empty HashSets here. A new unit can take
            // related records at once, and none of them reads as null unless a caller assigns
            // null.
            this.a_bin_summary = new HashSet<a_bin_summary>();
            this.a_delivery_order_detail = new HashSet<a_delivery_order_detail>();
            this.a_item_master_summary = new HashSet<a_item_master_summary>();
            this.a_item_serial = new HashSet<a_item_serial>();
            this.a_item_uom_ext = new HashSet<a_item_uom_ext>();
            this.a_misc_detail = new HashSet<a_misc_detail>();
            this.a_order_detail = new HashSet<a_order_detail>();
            this.a_receiving_detail = new HashSet<a_receiving_detail>();
            this.a_stock_count_complete = new HashSet<a_stock_count_complete>();
            this.a_stock_count_parameter = new HashSet<a_stock_count_parameter>();
            this.a_stock_count_vendor_balance = new HashSet<a_stock_count_vendor_balance>();
            this.a_unit_cost = new HashSet<a_unit_cost>();
            this.a_unit_price = new HashSet<a_unit_price>();
            this.a_warehouse_summary = new HashSet<a_warehouse_summary>();
            this.a_zone_summary = new HashSet<a_zone_summary>();
            this.a_sku_barcode_map = new HashSet<a_sku_barcode_map>();
            this.a_wave_picking_detail = new HashSet<a_wave_picking_detail>();
        }
    
        public int ItemUomId { get; set; }
        public int CompanyId { get; set; }
        public int ItemMasterId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// The four flags are independent bools, so this class does not keep only one unit per item
        /// marked as base or as a default for any direction.
        /// </summary>
        public bool IsBase { get; set; }
        public bool IsDefaultInbound { get; set; }
        public bool IsDefaultOutbound { get; set; }
        public bool IsDefaultDisplay { get; set; }
        /// <summary>
        /// Multiplier is a non-nullable decimal, so a new instance holds 0 until it is set.
        /// </summary>
        public decimal Multiplier { get; set; }
        /// <summary>
        /// Length, Width, Height and Weight are nullable, so an unknown measurement is null rather
        /// than 0.
        /// </summary>
        public Nullable<decimal> Length { get; set; }
        public Nullable<decimal> Width { get; set; }
        public Nullable<decimal> Height { get; set; }
        public Nullable<decimal> Weight { get; set; }
        /// <summary>
        /// IsActive is kept next to DeactivatedBy and DeactivatedDate but is not tied to them, so
        /// clearing the flag leaves both of them as they were.
        /// </summary>
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
        /// <summary>
        /// IntegrationKey is a nullable long, so a unit without one holds null.
        /// </summary>
        public Nullable<long> IntegrationKey { get; set; }
    
        public virtual ICollection<a_bin_summary> a_bin_summary { get; set; }
        public virtual a_company a_company { get; set; }
        public virtual ICollection<a_delivery_order_detail> a_delivery_order_detail { get; set; }
        public virtual a_item_master a_item_master { get; set; }
        public virtual ICollection<a_item_master_summary> a_item_master_summary { get; set; }
        public virtual ICollection<a_item_serial> a_item_serial { get; set; }
        public virtual ICollection<a_item_uom_ext> a_item_uom_ext { get; set; }
        public virtual ICollection<a_misc_detail> a_misc_detail { get; set; }
        public virtual ICollection<a_order_detail> a_order_detail { get; set; }
        public virtual ICollection<a_receiving_detail> a_receiving_detail { get; set; }
        public virtual ICollection<a_stock_count_complete> a_stock_count_complete { get; set; }
        public virtual ICollection<a_stock_count_parameter> a_stock_count_parameter { get; set; }
        public virtual ICollection<a_stock_count_vendor_balance> a_stock_count_vendor_balance { get; set; }
        public virtual ICollection<a_unit_cost> a_unit_cost { get; set; }
        public virtual ICollection<a_unit_price> a_unit_price { get; set; }
        public virtual ICollection<a_warehouse_summary> a_warehouse_summary { get; set; }
        public virtual ICollection<a_zone_summary> a_zone_summary { get; set; }
        public virtual ICollection<a_sku_barcode_map> a_sku_barcode_map { get; set; }
        /// <summary>
        /// Three a_user references stand beside CreatedBy, UpdatedBy and DeactivatedBy, but nothing
        /// here says which id each one follows.
        /// </summary>
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
        public virtual ICollection<a_wave_picking_detail> a_wave_picking_detail { get; set; }
    }
}

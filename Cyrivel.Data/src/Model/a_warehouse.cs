/*
 * Describes a warehouse: its entity and region, code, address and contact fields, coordinates and
 * an HQ flag. It also holds inventory-tracking and downtime-notified flags, sync and integration
 * data, and optional picking defaults. Besides these data fields it exposes virtual references to
 * an entity, a region, a brand and three users. Many collections reach the warehouse's
 * adjustments, item transactions, orders, stock counts, RFID records, user links and more. The
 * constructor prepares every collection up front, so each starts empty rather than null on a new
 * instance.
 */
namespace Cyrivel.Data.Model
{
    using System;
    using System.Collections.Generic;
    
    public partial class a_warehouse
    {
        /// <summary>
        /// Sets each of the 43 collection properties to an empty HashSet; without one of these
        /// lines, that property would be null on new instances and adding to it would throw a
        /// NullReferenceException.
        /// </summary>
        public a_warehouse()
        {
            this.a_adjustment = new HashSet<a_adjustment>();
            this.a_anti_theft_log = new HashSet<a_anti_theft_log>();
            this.a_assistant_conversation = new HashSet<a_assistant_conversation>();
            this.a_discrepancy = new HashSet<a_discrepancy>();
            this.a_discrepancy_log = new HashSet<a_discrepancy_log>();
            // a_discrepancy_log and a_discrepancy_log1 are two distinct collections of the same
            // type, each given its own HashSet, so records added to one do not appear in the
            // other.
            this.a_discrepancy_log1 = new HashSet<a_discrepancy_log>();
            this.a_disposal = new HashSet<a_disposal>();
            this.a_invalid_scan = new HashSet<a_invalid_scan>();
            // The three a_item_tran collections likewise get separate sets of the same element
            // type; this class does not say which warehouse role each one covers, so check how
            // they are used before choosing one.
            this.a_item_tran = new HashSet<a_item_tran>();
            this.a_item_tran1 = new HashSet<a_item_tran>();
            this.a_item_tran2 = new HashSet<a_item_tran>();
            this.a_loan = new HashSet<a_loan>();
            this.a_misc = new HashSet<a_misc>();
            this.a_notification_recipient = new HashSet<a_notification_recipient>();
            this.a_notification_warehouse = new HashSet<a_notification_warehouse>();
            this.a_order = new HashSet<a_order>();
            this.a_order1 = new HashSet<a_order>();
            this.a_picking = new HashSet<a_picking>();
            this.a_printing_queue = new HashSet<a_printing_queue>();
            this.a_qc_order = new HashSet<a_qc_order>();
            this.a_receiving = new HashSet<a_receiving>();
            this.a_rfid_raw = new HashSet<a_rfid_raw>();
            this.a_rfid_raw_archive = new HashSet<a_rfid_raw_archive>();
            this.a_rfid_reader = new HashSet<a_rfid_reader>();
            this.a_rfid_station = new HashSet<a_rfid_station>();
            this.a_sku_warehouse_map = new HashSet<a_sku_warehouse_map>();
            this.a_stat = new HashSet<a_stat>();
            this.a_stock_count = new HashSet<a_stock_count>();
            this.a_stock_count_complete_detail = new HashSet<a_stock_count_complete_detail>();
            this.a_stock_count_complete_detail1 = new HashSet<a_stock_count_complete_detail>();
            this.a_stock_count_entry = new HashSet<a_stock_count_entry>();
            this.a_sub_warehouse = new HashSet<a_sub_warehouse>();
            this.a_user = new HashSet<a_user>();
            this.a_user_approval_cfg = new HashSet<a_user_approval_cfg>();
            this.a_user_warehouse_map = new HashSet<a_user_warehouse_map>();
            this.a_warehouse_entity_map = new HashSet<a_warehouse_entity_map>();
            this.a_warehouse_ext = new HashSet<a_warehouse_ext>();
            this.a_warehouse_price_type_map = new HashSet<a_warehouse_price_type_map>();
            this.a_warehouse_summary = new HashSet<a_warehouse_summary>();
            this.a_warehouse_brand_map = new HashSet<a_warehouse_brand_map>();
            this.a_write_off = new HashSet<a_write_off>();
            this.a_zone = new HashSet<a_zone>();
            this.a_wave_picking = new HashSet<a_wave_picking>();
        }
    
        public int WarehouseId { get; set; }
        /// <summary>
        /// EntityId and RegionId are non-nullable ints, so an unset warehouse carries 0 for each
        /// rather than null.
        /// </summary>
        public int EntityId { get; set; }
        public int RegionId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// IsHQ and the other bool flags are false on a new instance until set.
        /// </summary>
        public bool IsHQ { get; set; }
        public string AddressLine1 { get; set; }
        public string AddressLine2 { get; set; }
        public string AddressLine3 { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
        /// <summary>
        /// Longitude and Latitude are non-nullable decimals, so a warehouse with no coordinates set
        /// holds 0 and 0, which cannot be told apart here from a point at those values.
        /// </summary>
        public decimal Longitude { get; set; }
        public decimal Latitude { get; set; }
        /// <summary>
        /// ItemBrandId is nullable and reads null when no brand id is set; the separate
        /// a_warehouse_brand_map collection can hold further brand links.
        /// </summary>
        public Nullable<int> ItemBrandId { get; set; }
        public bool IsTrackInventory { get; set; }
        /// <summary>
        /// LocationTypeId is typed as string, so its values compare as text, not as numbers.
        /// </summary>
        public string LocationTypeId { get; set; }
        public bool IsDowntimeNotified { get; set; }
        /// <summary>
        /// LastSyncDate and IntegrationKey are nullable, so a warehouse that has never had them set
        /// holds null, not a default value.
        /// </summary>
        public Nullable<System.DateTime> LastSyncDate { get; set; }
        public Nullable<long> IntegrationKey { get; set; }
        /// <summary>
        /// ApkVersion is a plain string with no format checked here.
        /// </summary>
        public string ApkVersion { get; set; }
        /// <summary>
        /// The three picking ids are each nullable and independent, so any of them may be null
        /// while the others are set. This class has no reference properties for them.
        /// </summary>
        public Nullable<int> PickingBinLocationId { get; set; }
        public Nullable<int> PickingZoneId { get; set; }
        public Nullable<int> PickingItemMasterId { get; set; }
    
        /// <summary>
        /// The collections below start empty from the constructor, while a_entity, a_item_brand,
        /// a_region and a_user1 to a_user3 are single references that start null until assigned.
        /// </summary>
        public virtual ICollection<a_adjustment> a_adjustment { get; set; }
        public virtual ICollection<a_anti_theft_log> a_anti_theft_log { get; set; }
        public virtual ICollection<a_assistant_conversation> a_assistant_conversation { get; set; }
        public virtual ICollection<a_discrepancy> a_discrepancy { get; set; }
        public virtual ICollection<a_discrepancy_log> a_discrepancy_log { get; set; }
        public virtual ICollection<a_discrepancy_log> a_discrepancy_log1 { get; set; }
        public virtual ICollection<a_disposal> a_disposal { get; set; }
        public virtual a_entity a_entity { get; set; }
        public virtual ICollection<a_invalid_scan> a_invalid_scan { get; set; }
        public virtual a_item_brand a_item_brand { get; set; }
        public virtual ICollection<a_item_tran> a_item_tran { get; set; }
        public virtual ICollection<a_item_tran> a_item_tran1 { get; set; }
        public virtual ICollection<a_item_tran> a_item_tran2 { get; set; }
        public virtual ICollection<a_loan> a_loan { get; set; }
        public virtual ICollection<a_misc> a_misc { get; set; }
        public virtual ICollection<a_notification_recipient> a_notification_recipient { get; set; }
        public virtual ICollection<a_notification_warehouse> a_notification_warehouse { get; set; }
        public virtual ICollection<a_order> a_order { get; set; }
        public virtual ICollection<a_order> a_order1 { get; set; }
        public virtual ICollection<a_picking> a_picking { get; set; }
        public virtual ICollection<a_printing_queue> a_printing_queue { get; set; }
        public virtual ICollection<a_qc_order> a_qc_order { get; set; }
        public virtual ICollection<a_receiving> a_receiving { get; set; }
        public virtual a_region a_region { get; set; }
        public virtual ICollection<a_rfid_raw> a_rfid_raw { get; set; }
        public virtual ICollection<a_rfid_raw_archive> a_rfid_raw_archive { get; set; }
        public virtual ICollection<a_rfid_reader> a_rfid_reader { get; set; }
        public virtual ICollection<a_rfid_station> a_rfid_station { get; set; }
        public virtual ICollection<a_sku_warehouse_map> a_sku_warehouse_map { get; set; }
        public virtual ICollection<a_stat> a_stat { get; set; }
        public virtual ICollection<a_stock_count> a_stock_count { get; set; }
        public virtual ICollection<a_stock_count_complete_detail> a_stock_count_complete_detail { get; set; }
        public virtual ICollection<a_stock_count_complete_detail> a_stock_count_complete_detail1 { get; set; }
        public virtual ICollection<a_stock_count_entry> a_stock_count_entry { get; set; }
        public virtual ICollection<a_sub_warehouse> a_sub_warehouse { get; set; }
        /// <summary>
        /// a_user is a collection of users, while a_user1, a_user2 and a_user3 are single user
        /// references; this class does not tie any of them to CreatedBy, UpdatedBy or
        /// DeactivatedBy.
        /// </summary>
        public virtual ICollection<a_user> a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
        public virtual a_user a_user3 { get; set; }
        public virtual ICollection<a_user_approval_cfg> a_user_approval_cfg { get; set; }
        public virtual ICollection<a_user_warehouse_map> a_user_warehouse_map { get; set; }
        public virtual ICollection<a_warehouse_entity_map> a_warehouse_entity_map { get; set; }
        public virtual ICollection<a_warehouse_ext> a_warehouse_ext { get; set; }
        public virtual ICollection<a_warehouse_price_type_map> a_warehouse_price_type_map { get; set; }
        public virtual ICollection<a_warehouse_summary> a_warehouse_summary { get; set; }
        public virtual ICollection<a_warehouse_brand_map> a_warehouse_brand_map { get; set; }
        public virtual ICollection<a_write_off> a_write_off { get; set; }
        public virtual ICollection<a_zone> a_zone { get; set; }
        public virtual ICollection<a_wave_picking> a_wave_picking { get; set; }
    }
}

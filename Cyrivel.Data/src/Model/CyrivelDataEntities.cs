/*
 * Gives the rest of the program typed access to a fixed database model through Entity Framework 6.
 * Construction binds the context to a named configuration entry, and the model comes from the
 * metadata in that entry. The override below turns any fallback to convention-based model building
 * into an exception. Every table reaches callers as a virtual DbSet property on the one context,
 * so all sets share a single change tracker and connection. An entity loaded through one set and
 * an entity added through another therefore take part in the same SaveChanges call. Beyond what
 * DbContext keeps, the class holds no state of its own.
 */
namespace Cyrivel.Data.Model
{
    using System.Data.Entity;
    using System.Data.Entity.Infrastructure;
    
    /// <summary>
    /// Entity Framework 6 context generated from an existing database model, with one DbSet per
    /// table or view in that model. Because the model is database-first, this class is not the
    /// source of truth for the schema. Table or column changes belong in the model and the
    /// database, after which this class is regenerated; hand edits here are lost on the next
    /// generation. Each DbSet is declared virtual so that test doubles or proxies can override it.
    /// An instance tracks the entities it loads, so it is meant to be short-lived, created per unit
    /// of work and disposed afterwards, rather than shared across threads.
    /// </summary>
    public class CyrivelDataEntities : DbContext
    {
        /// <summary>
        /// The connection is resolved by the named entry "CyrivelDataEntities" in the application
        /// configuration file. If that entry is missing, Entity Framework throws when the context
        /// is first used, not when it is constructed. Since the model is database-first, the entry
        /// has to be an entity connection string that carries the model metadata, not a plain
        /// database connection string.
        /// </summary>
        public CyrivelDataEntities()
            : base("name=CyrivelDataEntities")
        {
        }
    
        /// <summary>
        /// Entity Framework only calls this when it is building a model by code-first convention.
        /// Throwing here stops it from ever inferring a schema from these classes, so any attempt
        /// to use the context without the model metadata fails loudly instead of running against a
        /// wrongly guessed schema.
        /// </summary>
        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // The base method is not called before the throw, so nothing is ever registered on
            // modelBuilder. UnintentionalCodeFirstException comes from
            // System.Data.Entity.Infrastructure, which is why that namespace is imported above.
            // Without the throw, Entity Framework could build a model from class and property
            // names alone. By default that model is cached per context type for the whole
            // application domain, so every later instance of this context in the process would
            // reuse it.
            throw new UnintentionalCodeFirstException();
        }
    
        /// <summary>
        /// Each set below maps one table in the model. Queries run against the database only when
        /// they are enumerated. Added or changed entities are written only when SaveChanges is
        /// called on this context.
        /// </summary>
        public virtual DbSet<a_action> a_action { get; set; }
        /// <summary>
        /// The DbSet's type, not the property name, is what ties a set to an entity in the model
        /// metadata; the property name only decides how callers reach it. If a type listed here is
        /// missing from that metadata, Entity Framework raises an InvalidOperationException once
        /// the set is used, saying that the type is not part of the model for the context.
        /// </summary>
        public virtual DbSet<a_adjustment> a_adjustment { get; set; }
        public virtual DbSet<a_adjustment_attachment> a_adjustment_attachment { get; set; }
        public virtual DbSet<a_adjustment_serial> a_adjustment_serial { get; set; }
        public virtual DbSet<a_adjustment_serial_image> a_adjustment_serial_image { get; set; }
        public virtual DbSet<a_adjustment_type> a_adjustment_type { get; set; }
        public virtual DbSet<a_analytic> a_analytic { get; set; }
        public virtual DbSet<a_anti_theft_log> a_anti_theft_log { get; set; }
        public virtual DbSet<a_api_queue> a_api_queue { get; set; }
        public virtual DbSet<a_api_retry> a_api_retry { get; set; }
        public virtual DbSet<a_area> a_area { get; set; }
        public virtual DbSet<a_area_group> a_area_group { get; set; }
        public virtual DbSet<a_order_integration> a_order_integration { get; set; }
        /// <summary>
        /// The c_ prefix is used as it stands. To Entity Framework this is one more entity type in
        /// the same model, tracked and saved together with the a_ sets. Declaration order means
        /// nothing to the model or to queries, so the placement of this set and its neighbours
        /// outside the alphabetical run has no effect on mapping.
        /// </summary>
        public virtual DbSet<c_device> c_device { get; set; }
        public virtual DbSet<a_external_picking> a_external_picking { get; set; }
        public virtual DbSet<a_external_picking_detail> a_external_picking_detail { get; set; }
        public virtual DbSet<a_assistant_conversation> a_assistant_conversation { get; set; }
        public virtual DbSet<a_bin> a_bin { get; set; }
        public virtual DbSet<a_bin_ext> a_bin_ext { get; set; }
        public virtual DbSet<a_bin_summary> a_bin_summary { get; set; }
        public virtual DbSet<a_bin_summary_log> a_bin_summary_log { get; set; }
        public virtual DbSet<a_bin_type> a_bin_type { get; set; }
        public virtual DbSet<a_bloom_status> a_bloom_status { get; set; }
        public virtual DbSet<a_calendar> a_calendar { get; set; }
        public virtual DbSet<a_company> a_company { get; set; }
        public virtual DbSet<a_company_ext> a_company_ext { get; set; }
        public virtual DbSet<a_condition> a_condition { get; set; }
        public virtual DbSet<a_container> a_container { get; set; }
        public virtual DbSet<a_container_detail> a_container_detail { get; set; }
        public virtual DbSet<a_country> a_country { get; set; }
        public virtual DbSet<a_currency> a_currency { get; set; }
        public virtual DbSet<a_custom_field> a_custom_field { get; set; }
        public virtual DbSet<a_custom_field_detail> a_custom_field_detail { get; set; }
        public virtual DbSet<a_customer> a_customer { get; set; }
        public virtual DbSet<a_customer_ext> a_customer_ext { get; set; }
        public virtual DbSet<a_customer_group> a_customer_group { get; set; }
        public virtual DbSet<a_customer_special_request> a_customer_special_request { get; set; }
        public virtual DbSet<a_delivery_order> a_delivery_order { get; set; }
        public virtual DbSet<a_delivery_order_detail> a_delivery_order_detail { get; set; }
        public virtual DbSet<a_delivery_order_ext> a_delivery_order_ext { get; set; }
        /// <summary>
        /// Find on any of these sets first looks among the entities this context already tracks,
        /// and it queries the database only when the key is not there. Two lookups of the same key
        /// in one context therefore return the same instance, including changes that have not yet
        /// been saved.
        /// </summary>
        public virtual DbSet<a_delivery_order_serial> a_delivery_order_serial { get; set; }
        public virtual DbSet<a_delivery_order_vehicle> a_delivery_order_vehicle { get; set; }
        public virtual DbSet<a_discrepancy> a_discrepancy { get; set; }
        public virtual DbSet<a_discrepancy_detail> a_discrepancy_detail { get; set; }
        public virtual DbSet<a_discrepancy_detail_ext> a_discrepancy_detail_ext { get; set; }
        public virtual DbSet<a_discrepancy_ext> a_discrepancy_ext { get; set; }
        public virtual DbSet<a_discrepancy_log> a_discrepancy_log { get; set; }
        public virtual DbSet<a_discrepancy_serial> a_discrepancy_serial { get; set; }
        public virtual DbSet<a_disposal> a_disposal { get; set; }
        public virtual DbSet<a_disposal_ext> a_disposal_ext { get; set; }
        public virtual DbSet<a_disposal_serial> a_disposal_serial { get; set; }
        public virtual DbSet<a_disposal_serial_image> a_disposal_serial_image { get; set; }
        public virtual DbSet<a_dispose_reason> a_dispose_reason { get; set; }
        public virtual DbSet<a_dispose_reason_ext> a_dispose_reason_ext { get; set; }
        /// <summary>
        /// DbContext assigns each of these properties when the context is constructed, by
        /// discovering the DbSet properties that have public setters, so none of them is null on a
        /// new instance. The public setter also lets a subclass or test code put a different set in
        /// place of the one the context created.
        /// </summary>
        public virtual DbSet<a_entity> a_entity { get; set; }
        public virtual DbSet<a_entity_ext> a_entity_ext { get; set; }
        public virtual DbSet<a_entity_group> a_entity_group { get; set; }
        public virtual DbSet<a_entity_group_ext> a_entity_group_ext { get; set; }
        public virtual DbSet<a_grower> a_grower { get; set; }
        public virtual DbSet<a_invalid_scan> a_invalid_scan { get; set; }
        public virtual DbSet<a_item_brand> a_item_brand { get; set; }
        public virtual DbSet<a_item_brand_ext> a_item_brand_ext { get; set; }
        public virtual DbSet<a_item_color> a_item_color { get; set; }
        public virtual DbSet<a_item_group> a_item_group { get; set; }
        public virtual DbSet<a_item_group_ext> a_item_group_ext { get; set; }
        public virtual DbSet<a_item_info> a_item_info { get; set; }
        public virtual DbSet<a_item_info2> a_item_info2 { get; set; }
        public virtual DbSet<a_item_master> a_item_master { get; set; }
        public virtual DbSet<a_item_master_alt> a_item_master_alt { get; set; }
        public virtual DbSet<a_item_master_alt_ext> a_item_master_alt_ext { get; set; }
        public virtual DbSet<a_item_master_bin> a_item_master_bin { get; set; }
        public virtual DbSet<a_item_master_ext> a_item_master_ext { get; set; }
        public virtual DbSet<a_item_master_history> a_item_master_history { get; set; }
        public virtual DbSet<a_item_master_summary> a_item_master_summary { get; set; }
        public virtual DbSet<a_item_master_summary_log> a_item_master_summary_log { get; set; }
        public virtual DbSet<a_item_serial> a_item_serial { get; set; }
        public virtual DbSet<a_item_size> a_item_size { get; set; }
        public virtual DbSet<a_item_sub_group> a_item_sub_group { get; set; }
        public virtual DbSet<a_item_sub_group2> a_item_sub_group2 { get; set; }
        /// <summary>
        /// Add marks an entity as Added in this context only. If the model marks a key as generated
        /// by the database, that key is filled in only after SaveChanges returns, so code that
        /// needs the key of a new row must read it after saving.
        /// </summary>
        public virtual DbSet<a_item_tran> a_item_tran { get; set; }
        public virtual DbSet<a_item_tran_detail> a_item_tran_detail { get; set; }
        public virtual DbSet<a_item_uom> a_item_uom { get; set; }
        public virtual DbSet<a_item_uom_ext> a_item_uom_ext { get; set; }
        public virtual DbSet<a_loan> a_loan { get; set; }
        public virtual DbSet<a_loan_detail> a_loan_detail { get; set; }
        public virtual DbSet<a_loan_serial> a_loan_serial { get; set; }
        /// <summary>
        /// Rows of this set are also carried in sync replies through JsonIncomingLocalPendingData.
        /// </summary>
        public virtual DbSet<a_local_pending_data> a_local_pending_data { get; set; }
        /// <summary>
        /// Remove only marks a tracked entity as Deleted. An entity this context does not track
        /// must be attached first; otherwise Remove throws an InvalidOperationException because the
        /// entity is not in the state manager.
        /// </summary>
        public virtual DbSet<a_misc> a_misc { get; set; }
        public virtual DbSet<a_misc_detail> a_misc_detail { get; set; }
        public virtual DbSet<a_misc_reason> a_misc_reason { get; set; }
        public virtual DbSet<a_misc_serial> a_misc_serial { get; set; }
        public virtual DbSet<a_module> a_module { get; set; }
        public virtual DbSet<a_module_alt_name> a_module_alt_name { get; set; }
        public virtual DbSet<a_module_alt_name_detail> a_module_alt_name_detail { get; set; }
        public virtual DbSet<a_notification> a_notification { get; set; }
        public virtual DbSet<a_notification_cfg> a_notification_cfg { get; set; }
        public virtual DbSet<a_notification_cfg_dtl> a_notification_cfg_dtl { get; set; }
        public virtual DbSet<a_notification_ext> a_notification_ext { get; set; }
        public virtual DbSet<a_notification_message> a_notification_message { get; set; }
        public virtual DbSet<a_notification_recipient> a_notification_recipient { get; set; }
        public virtual DbSet<a_notification_recipient_dtl> a_notification_recipient_dtl { get; set; }
        public virtual DbSet<a_notification_recipient_group> a_notification_recipient_group { get; set; }
        public virtual DbSet<a_notification_warehouse> a_notification_warehouse { get; set; }
        public virtual DbSet<a_notification_warehouse_recipient> a_notification_warehouse_recipient { get; set; }
        public virtual DbSet<a_oracle_posting> a_oracle_posting { get; set; }
        public virtual DbSet<a_oracle_posting_dtl> a_oracle_posting_dtl { get; set; }
        /// <summary>
        /// Include on a query started from a set loads the named related entities in the same round
        /// trip. Which navigation properties exist is decided by the entity classes and the model
        /// metadata, not by anything in this context.
        /// </summary>
        public virtual DbSet<a_order> a_order { get; set; }
        public virtual DbSet<a_order_detail> a_order_detail { get; set; }
        public virtual DbSet<a_order_detail_ext> a_order_detail_ext { get; set; }
        public virtual DbSet<a_order_ext> a_order_ext { get; set; }
        public virtual DbSet<a_order_tran> a_order_tran { get; set; }
        public virtual DbSet<a_order_tran_detail> a_order_tran_detail { get; set; }
        public virtual DbSet<a_packing> a_packing { get; set; }
        public virtual DbSet<a_packing_ext> a_packing_ext { get; set; }
        public virtual DbSet<a_packing_serial> a_packing_serial { get; set; }
        public virtual DbSet<a_pallet_type> a_pallet_type { get; set; }
        public virtual DbSet<a_pest_disease> a_pest_disease { get; set; }
        public virtual DbSet<a_picking> a_picking { get; set; }
        public virtual DbSet<a_picking_detail> a_picking_detail { get; set; }
        public virtual DbSet<a_picking_detail_ext> a_picking_detail_ext { get; set; }
        public virtual DbSet<a_picking_ext> a_picking_ext { get; set; }
        public virtual DbSet<a_picking_serial> a_picking_serial { get; set; }
        public virtual DbSet<a_price_type> a_price_type { get; set; }
        public virtual DbSet<a_printer> a_printer { get; set; }
        /// <summary>
        /// AsNoTracking on a query from a set bypasses the change tracker, so the returned entities
        /// cost nothing to track. SaveChanges ignores those entities unless they are attached to
        /// the context afterwards.
        /// </summary>
        public virtual DbSet<a_printing_queue> a_printing_queue { get; set; }
        public virtual DbSet<a_printing_template> a_printing_template { get; set; }
        public virtual DbSet<a_qc_order> a_qc_order { get; set; }
        public virtual DbSet<a_qc_order_serial> a_qc_order_serial { get; set; }
        public virtual DbSet<a_qc_reason> a_qc_reason { get; set; }
        public virtual DbSet<a_qc_serial_result> a_qc_serial_result { get; set; }
        public virtual DbSet<a_receiving> a_receiving { get; set; }
        public virtual DbSet<a_receiving_detail> a_receiving_detail { get; set; }
        public virtual DbSet<a_receiving_detail_ext> a_receiving_detail_ext { get; set; }
        public virtual DbSet<a_receiving_ext> a_receiving_ext { get; set; }
        public virtual DbSet<a_receiving_serial> a_receiving_serial { get; set; }
        public virtual DbSet<a_region> a_region { get; set; }
        public virtual DbSet<a_region_ext> a_region_ext { get; set; }
        public virtual DbSet<a_rfid_raw> a_rfid_raw { get; set; }
        public virtual DbSet<a_rfid_raw_archive> a_rfid_raw_archive { get; set; }
        public virtual DbSet<a_rfid_reader> a_rfid_reader { get; set; }
        public virtual DbSet<a_rfid_reader_cfg> a_rfid_reader_cfg { get; set; }
        public virtual DbSet<a_rfid_reader_gpio> a_rfid_reader_gpio { get; set; }
        public virtual DbSet<a_rfid_reader_log> a_rfid_reader_log { get; set; }
        public virtual DbSet<a_rfid_settings> a_rfid_settings { get; set; }
        public virtual DbSet<a_rfid_station> a_rfid_station { get; set; }
        public virtual DbSet<a_sku_barcode_map> a_sku_barcode_map { get; set; }
        public virtual DbSet<a_sku_warehouse_map> a_sku_warehouse_map { get; set; }
        public virtual DbSet<a_sku_zone_map> a_sku_zone_map { get; set; }
        public virtual DbSet<a_stat> a_stat { get; set; }
        /// <summary>
        /// By default, SaveChanges sends the pending changes of every set in this context together
        /// inside one transaction. A failure on any row rolls back the whole batch, and the tracked
        /// entities keep their unsaved states so that they can be corrected and saved again.
        /// </summary>
        public virtual DbSet<a_stock_count> a_stock_count { get; set; }
        public virtual DbSet<a_stock_count_complete> a_stock_count_complete { get; set; }
        public virtual DbSet<a_stock_count_complete_detail> a_stock_count_complete_detail { get; set; }
        public virtual DbSet<a_stock_count_entry> a_stock_count_entry { get; set; }
        public virtual DbSet<a_stock_count_ext> a_stock_count_ext { get; set; }
        public virtual DbSet<a_stock_count_parameter> a_stock_count_parameter { get; set; }
        public virtual DbSet<a_stock_count_parameter_ext> a_stock_count_parameter_ext { get; set; }
        public virtual DbSet<a_stock_count_summary> a_stock_count_summary { get; set; }
        public virtual DbSet<a_stock_count_vendor_balance> a_stock_count_vendor_balance { get; set; }
        public virtual DbSet<a_sub_history> a_sub_history { get; set; }
        public virtual DbSet<a_sub_type> a_sub_type { get; set; }
        public virtual DbSet<a_sub_warehouse> a_sub_warehouse { get; set; }
        public virtual DbSet<a_subscription> a_subscription { get; set; }
        public virtual DbSet<a_system_admin> a_system_admin { get; set; }
        public virtual DbSet<a_system_exception_log> a_system_exception_log { get; set; }
        public virtual DbSet<a_system_layout> a_system_layout { get; set; }
        public virtual DbSet<a_system_log> a_system_log { get; set; }
        /// <summary>
        /// Local on a set lists the entities of that type that this context currently tracks,
        /// without querying the database. The list includes added entities that have not been saved
        /// yet and leaves out entities marked as deleted.
        /// </summary>
        public virtual DbSet<a_system_parameter> a_system_parameter { get; set; }
        public virtual DbSet<a_transfer_type> a_transfer_type { get; set; }
        public virtual DbSet<a_unit_cost> a_unit_cost { get; set; }
        public virtual DbSet<a_unit_price> a_unit_price { get; set; }
        public virtual DbSet<a_user> a_user { get; set; }
        public virtual DbSet<a_user_action> a_user_action { get; set; }
        public virtual DbSet<a_user_approval_cfg> a_user_approval_cfg { get; set; }
        public virtual DbSet<a_user_ext> a_user_ext { get; set; }
        public virtual DbSet<a_user_group> a_user_group { get; set; }
        public virtual DbSet<a_user_group_assign> a_user_group_assign { get; set; }
        public virtual DbSet<a_user_notification> a_user_notification { get; set; }
        /// <summary>
        /// SqlQuery called on a set, unlike Database.SqlQuery, returns entities that this context
        /// then tracks. The columns produced by the raw SQL therefore have to match the properties
        /// mapped for that entity type.
        /// </summary>
        public virtual DbSet<a_user_session> a_user_session { get; set; }
        public virtual DbSet<a_user_sku_map> a_user_sku_map { get; set; }
        public virtual DbSet<a_user_token> a_user_token { get; set; }
        public virtual DbSet<a_user_warehouse_map> a_user_warehouse_map { get; set; }
        public virtual DbSet<a_vehicle> a_vehicle { get; set; }
        public virtual DbSet<a_vehicle_ext> a_vehicle_ext { get; set; }
        public virtual DbSet<a_vendor> a_vendor { get; set; }
        public virtual DbSet<a_vendor_ext> a_vendor_ext { get; set; }
        public virtual DbSet<a_warehouse> a_warehouse { get; set; }
        public virtual DbSet<a_warehouse_brand_map> a_warehouse_brand_map { get; set; }
        public virtual DbSet<a_warehouse_entity_map> a_warehouse_entity_map { get; set; }
        public virtual DbSet<a_warehouse_ext> a_warehouse_ext { get; set; }
        public virtual DbSet<a_warehouse_price_type_map> a_warehouse_price_type_map { get; set; }
        public virtual DbSet<a_warehouse_summary> a_warehouse_summary { get; set; }
        public virtual DbSet<a_warehouse_summary_log> a_warehouse_summary_log { get; set; }
        public virtual DbSet<a_wave_picking> a_wave_picking { get; set; }
        public virtual DbSet<a_wave_picking_detail> a_wave_picking_detail { get; set; }
        /// <summary>
        /// AddRange and RemoveRange on a set run change detection once for the whole batch instead
        /// of once per entity. This makes a difference when a single unit of work adds or removes
        /// many rows of one type.
        /// </summary>
        public virtual DbSet<a_wave_picking_detail_allocation> a_wave_picking_detail_allocation { get; set; }
        public virtual DbSet<a_wave_picking_serial> a_wave_picking_serial { get; set; }
        public virtual DbSet<a_web_api_log> a_web_api_log { get; set; }
        public virtual DbSet<a_write_off> a_write_off { get; set; }
        public virtual DbSet<a_write_off_ext> a_write_off_ext { get; set; }
        public virtual DbSet<a_write_off_reason> a_write_off_reason { get; set; }
        public virtual DbSet<a_write_off_serial> a_write_off_serial { get; set; }
        /// <summary>
        /// This is one more set declared outside the alphabetical run; it has no bearing on how the
        /// set maps or queries.
        /// </summary>
        public virtual DbSet<a_inventory_status> a_inventory_status { get; set; }
        public virtual DbSet<a_zone> a_zone { get; set; }
        public virtual DbSet<a_zone_ext> a_zone_ext { get; set; }
        public virtual DbSet<a_zone_summary> a_zone_summary { get; set; }
        /// <summary>
        /// Calling Set&lt;T&gt;() on the context with one of these entity types reaches the same
        /// tracked entities as the matching property here. Code written against either form
        /// therefore shares one change tracker and one SaveChanges.
        /// </summary>
        public virtual DbSet<a_zone_summary_log> a_zone_summary_log { get; set; }
    }
}

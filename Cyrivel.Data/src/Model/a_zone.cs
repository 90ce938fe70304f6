/*
 * Entity for a zone within a warehouse: a code and description, an active flag with audit and
 * deactivation fields, and optional on-page position values. It is the parent of many related
 * sets, among them bins, item transactions, RFID readers, stations and raw reads, stock-count
 * rows, custom-field values and zone summaries. Every collection is created empty in the
 * constructor, so a fresh zone can be added to without null checks.
 */
namespace Cyrivel.Data.Model
{
    using System;
    using System.Collections.Generic;
    
    public partial class a_zone
    {
        /// <summary>
        /// Creates all sixteen collections as empty HashSets; a collection added later must also be
        /// initialised here or it starts as null.
        /// </summary>
        public a_zone()
        {
            this.a_bin = new HashSet<a_bin>();
            this.a_item_tran = new HashSet<a_item_tran>();
            this.a_item_tran1 = new HashSet<a_item_tran>();
            this.a_printing_queue = new HashSet<a_printing_queue>();
            this.a_rfid_raw = new HashSet<a_rfid_raw>();
            this.a_rfid_raw_archive = new HashSet<a_rfid_raw_archive>();
            this.a_rfid_reader = new HashSet<a_rfid_reader>();
            this.a_rfid_station = new HashSet<a_rfid_station>();
            this.a_sku_zone_map = new HashSet<a_sku_zone_map>();
            this.a_stat = new HashSet<a_stat>();
            this.a_stock_count_complete_detail = new HashSet<a_stock_count_complete_detail>();
            this.a_stock_count_complete_detail1 = new HashSet<a_stock_count_complete_detail>();
            this.a_stock_count_entry = new HashSet<a_stock_count_entry>();
            this.a_stock_count_parameter = new HashSet<a_stock_count_parameter>();
            this.a_zone_ext = new HashSet<a_zone_ext>();
            this.a_zone_summary = new HashSet<a_zone_summary>();
        }
    
        public int ZoneId { get; set; }
        public int WarehouseId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
        /// <summary>
        /// Nullable decimals, so a zone may have no position; both are independent and either can
        /// be set alone.
        /// </summary>
        public Nullable<decimal> HtmlPositionTop { get; set; }
        public Nullable<decimal> HtmlPositionLeft { get; set; }
    
        public virtual ICollection<a_bin> a_bin { get; set; }
        /// <summary>
        /// a_item_tran and a_item_tran1 share an element type but are separate relationships; an
        /// item transaction can appear in either depending on which of its zone references points
        /// here.
        /// </summary>
        public virtual ICollection<a_item_tran> a_item_tran { get; set; }
        public virtual ICollection<a_item_tran> a_item_tran1 { get; set; }
        public virtual ICollection<a_printing_queue> a_printing_queue { get; set; }
        public virtual ICollection<a_rfid_raw> a_rfid_raw { get; set; }
        public virtual ICollection<a_rfid_raw_archive> a_rfid_raw_archive { get; set; }
        public virtual ICollection<a_rfid_reader> a_rfid_reader { get; set; }
        public virtual ICollection<a_rfid_station> a_rfid_station { get; set; }
        public virtual ICollection<a_sku_zone_map> a_sku_zone_map { get; set; }
        public virtual ICollection<a_stat> a_stat { get; set; }
        /// <summary>
        /// Likewise two distinct relationships to the same stock-count detail type.
        /// </summary>
        public virtual ICollection<a_stock_count_complete_detail> a_stock_count_complete_detail { get; set; }
        public virtual ICollection<a_stock_count_complete_detail> a_stock_count_complete_detail1 { get; set; }
        public virtual ICollection<a_stock_count_entry> a_stock_count_entry { get; set; }
        public virtual ICollection<a_stock_count_parameter> a_stock_count_parameter { get; set; }
        /// <summary>
        /// Three numbered user references match the three user-id fields above, but nothing here
        /// says which follows which.
        /// </summary>
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
        public virtual a_warehouse a_warehouse { get; set; }
        public virtual ICollection<a_zone_ext> a_zone_ext { get; set; }
        public virtual ICollection<a_zone_summary> a_zone_summary { get; set; }
    }
}

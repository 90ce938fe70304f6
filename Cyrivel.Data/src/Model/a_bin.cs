/*
 * Represents one storage bin within a zone. It holds the bin type, capacity limits and current
 * fill, rack and staging flags, and an optional on-screen position. Child collections attach
 * serials, item transactions, summaries, custom values, stock counts, RFID stations, readers, raw
 * reads and print jobs to the bin. Bins also link to other bins through the single a_bin2
 * reference and the a_bin1 collection. Like the other entities, it records create, update and
 * deactivate audit fields.
 */
namespace Cyrivel.Data.Model
{
    using System;

    public class a_bin
    {
        /// <summary>
        /// Every collection declared below starts as an empty HashSet, so a new bin can take
        /// children without null checks. The same-typed pairs, a_item_tran with a_item_tran1 and
        /// the two stock count detail sets, are separate sets.
        /// </summary>
        public a_bin()
        {
            this.a_bin_ext = new System.Collections.Generic.HashSet<a_bin_ext>();
            this.a_bin_summary = new System.Collections.Generic.HashSet<a_bin_summary>();
            this.a_item_master_bin = new System.Collections.Generic.HashSet<a_item_master_bin>();
            this.a_item_serial = new System.Collections.Generic.HashSet<a_item_serial>();
            this.a_item_tran = new System.Collections.Generic.HashSet<a_item_tran>();
            this.a_item_tran1 = new System.Collections.Generic.HashSet<a_item_tran>();
            this.a_printing_queue = new System.Collections.Generic.HashSet<a_printing_queue>();
            this.a_rfid_station = new System.Collections.Generic.HashSet<a_rfid_station>();
            this.a_rfid_raw_archive = new System.Collections.Generic.HashSet<a_rfid_raw_archive>();
            this.a_rfid_raw = new System.Collections.Generic.HashSet<a_rfid_raw>();
            this.a_rfid_reader = new System.Collections.Generic.HashSet<a_rfid_reader>();
            this.a_stat = new System.Collections.Generic.HashSet<a_stat>();
            this.a_stock_count_complete_detail = new System.Collections.Generic.HashSet<a_stock_count_complete_detail>();
            this.a_stock_count_complete_detail1 = new System.Collections.Generic.HashSet<a_stock_count_complete_detail>();
            this.a_stock_count_entry = new System.Collections.Generic.HashSet<a_stock_count_entry>();
            this.a_stock_count_parameter = new System.Collections.Generic.HashSet<a_stock_count_parameter>();
            this.a_bin1 = new System.Collections.Generic.HashSet<a_bin>();
            this.a_rfid_reader_cfg = new System.Collections.Generic.HashSet<a_rfid_reader_cfg>();
        }
        public int BinId { get; set; }
        /// <summary>
        /// Both ZoneId and BinTypeId are required, so every bin has a zone and a type.
        /// </summary>
        public int ZoneId { get; set; }
        public int BinTypeId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public Nullable<int> Sequence { get; set; }
        /// <summary>
        /// The limits are optional, while CurrentQty and OccupiedPercentage are required decimals.
        /// Nothing in the class computes OccupiedPercentage, so with MaxQty 200 and CurrentQty 50
        /// it holds whatever was last written, not 25 by itself.
        /// </summary>
        public Nullable<decimal> MaxQty { get; set; }
        public Nullable<decimal> MaxPalletQty { get; set; }
        public decimal CurrentQty { get; set; }
        /// <summary>
        /// CapacityMethod is a string that a_bin_type also has; the class does not copy the type's
        /// value in.
        /// </summary>
        public string CapacityMethod { get; set; }
        public decimal OccupiedPercentage { get; set; }
        /// <summary>
        /// CapacityActivated is a separate bool from the limit fields, so a bin can hold limits
        /// whether or not it is set.
        /// </summary>
        public bool CapacityActivated { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        /// <summary>
        /// IsRack and the nullable RackId are independent; the class neither requires RackId when
        /// IsRack is true nor clears it otherwise.
        /// </summary>
        public bool IsRack { get; set; }
        public Nullable<int> RackId { get; set; }
        /// <summary>
        /// The four staging flags are separate bools, so one bin may be marked for several stages
        /// at once.
        /// </summary>
        public bool IsReceivingStaging { get; set; }
        public bool IsPutawayStaging { get; set; }
        public bool IsPickingStaging { get; set; }
        public bool IsIssuanceStaging { get; set; }
        public bool IsLoan { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
        /// <summary>
        /// Both position values are nullable decimals, so a bin need not have a stored position.
        /// </summary>
        public Nullable<decimal> HtmlPositionTop { get; set; }
        public Nullable<decimal> HtmlPositionLeft { get; set; }
        /// <summary>
        /// ItemMasterId is optional and separate from the a_item_master_bin collection.
        /// </summary>
        public Nullable<int> ItemMasterId { get; set; }

        public virtual System.Collections.Generic.ICollection<a_bin_ext> a_bin_ext { get; set; }
        public virtual System.Collections.Generic.ICollection<a_bin_summary> a_bin_summary { get; set; }
        public virtual System.Collections.Generic.ICollection<a_item_master_bin> a_item_master_bin { get; set; }
        public virtual System.Collections.Generic.ICollection<a_item_serial> a_item_serial { get; set; }
        /// <summary>
        /// Both sets hold a_item_tran rows for this bin; the suffix alone does not show which bin
        /// field of a_item_tran each one follows.
        /// </summary>
        public virtual System.Collections.Generic.ICollection<a_item_tran> a_item_tran { get; set; }
        public virtual System.Collections.Generic.ICollection<a_item_tran> a_item_tran1 { get; set; }
        public virtual System.Collections.Generic.ICollection<a_printing_queue> a_printing_queue { get; set; }
        public virtual System.Collections.Generic.ICollection<a_rfid_station> a_rfid_station { get; set; }
        public virtual System.Collections.Generic.ICollection<a_rfid_raw_archive> a_rfid_raw_archive { get; set; }
        public virtual System.Collections.Generic.ICollection<a_rfid_raw> a_rfid_raw { get; set; }
        public virtual System.Collections.Generic.ICollection<a_rfid_reader> a_rfid_reader { get; set; }
        public virtual System.Collections.Generic.ICollection<a_stat> a_stat { get; set; }
        /// <summary>
        /// Two sets of the same detail type; the suffix alone does not show which bin field each
        /// one follows.
        /// </summary>
        public virtual System.Collections.Generic.ICollection<a_stock_count_complete_detail> a_stock_count_complete_detail { get; set; }
        public virtual System.Collections.Generic.ICollection<a_stock_count_complete_detail> a_stock_count_complete_detail1 { get; set; }
        public virtual System.Collections.Generic.ICollection<a_stock_count_entry> a_stock_count_entry { get; set; }
        public virtual System.Collections.Generic.ICollection<a_stock_count_parameter> a_stock_count_parameter { get; set; }
        public virtual a_bin_type a_bin_type { get; set; }
        /// <summary>
        /// The suffixes on the a_user properties do not show which ...By field each one follows.
        /// </summary>
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        /// <summary>
        /// a_bin1 collects bins and a_bin2 is a single bin, which gives the bin-to-bin link.
        /// </summary>
        public virtual System.Collections.Generic.ICollection<a_bin> a_bin1 { get; set; }
        public virtual a_bin a_bin2 { get; set; }
        public virtual a_user a_user2 { get; set; }
        public virtual System.Collections.Generic.ICollection<a_rfid_reader_cfg> a_rfid_reader_cfg { get; set; }
        public virtual a_zone a_zone { get; set; }
    }
}

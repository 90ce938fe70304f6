/*
 * Tracks one serial-level piece of a delivery order line, tied to its a_delivery_order_detail and
 * optionally to the picking serial and packing serial it came from. For each stage (received, put
 * away, loaned, returned, synced and posted) it keeps a flag with who and when, so one piece's
 * state can differ from the line's quantity totals. Its collections connect it to container
 * details, discrepancy serials, item transaction details and discrepancy log entries.
 */
using System;
using System.Collections.Generic;

namespace Cyrivel.Data.Model
{
    public partial class a_delivery_order_serial
    {
        /// <summary>
        /// Starts the four collections empty so a new serial row can be linked to containers,
        /// discrepancies or transactions before it is saved.
        /// </summary>
        public a_delivery_order_serial()
        {
            this.a_container_detail = new HashSet<a_container_detail>();
            this.a_discrepancy_serial = new HashSet<a_discrepancy_serial>();
            this.a_item_tran_detail = new HashSet<a_item_tran_detail>();
            this.a_discrepancy_log = new HashSet<a_discrepancy_log>();
        }
    
        public long DeliveryOrderSerialId { get; set; }
        public long DeliveryOrderDetailId { get; set; }
        /// <summary>
        /// Both links are nullable; a row can have neither, one or both, and the matching
        /// a_picking_serial or a_packing_serial reference is null wherever its id is null.
        /// </summary>
        public Nullable<long> PickingSerialId { get; set; }
        public Nullable<long> PackingSerialId { get; set; }
        public bool IsReceived { get; set; }
        public Nullable<int> ReceivedBy { get; set; }
        public Nullable<System.DateTime> ReceivedDate { get; set; }
        public bool IsPutaway { get; set; }
        public Nullable<int> PutawayBy { get; set; }
        public Nullable<System.DateTime> PutawayDate { get; set; }
        public bool IsLoan { get; set; }
        public Nullable<int> LoanBy { get; set; }
        public Nullable<System.DateTime> LoanDate { get; set; }
        public bool IsReturn { get; set; }
        public Nullable<int> ReturnBy { get; set; }
        public Nullable<System.DateTime> ReturnDate { get; set; }
        public bool IsSynced { get; set; }
        public Nullable<int> SyncedBy { get; set; }
        public Nullable<System.DateTime> SyncedDate { get; set; }
        /// <summary>
        /// Pairs SyncedCount with LastSyncedDate, whereas the order header uses SyncCount and
        /// SyncUpdatedDate; the count is nullable, so null + 1 stays null.
        /// </summary>
        public Nullable<int> SyncedCount { get; set; }
        public Nullable<System.DateTime> LastSyncedDate { get; set; }
        public bool IsPosted { get; set; }
        public Nullable<int> PostedBy { get; set; }
        public Nullable<System.DateTime> PostedDate { get; set; }
        public Nullable<int> PostedCount { get; set; }
        public Nullable<System.DateTime> LastPostedDate { get; set; }
    
        public virtual ICollection<a_container_detail> a_container_detail { get; set; }
        public virtual a_delivery_order_detail a_delivery_order_detail { get; set; }
        public virtual ICollection<a_discrepancy_serial> a_discrepancy_serial { get; set; }
        public virtual ICollection<a_item_tran_detail> a_item_tran_detail { get; set; }
        public virtual a_packing_serial a_packing_serial { get; set; }
        public virtual a_picking_serial a_picking_serial { get; set; }
        /// <summary>
        /// Six user references sit beside six ...By ids (received, put away, loan, return, synced,
        /// posted); their names do not say which id each one follows.
        /// </summary>
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
        public virtual a_user a_user3 { get; set; }
        public virtual a_user a_user4 { get; set; }
        public virtual a_user a_user5 { get; set; }
        public virtual ICollection<a_discrepancy_log> a_discrepancy_log { get; set; }
    }
}

/*
 * Entity for one serial line inside a write-off: it links an item serial to a write-off and a
 * reason, carries a remark, active and completed states with audit fields, and holds the item
 * transaction details recorded against it.
 */
namespace Cyrivel.Data.Model
{
    using System;
    using System.Collections.Generic;
    
    public partial class a_write_off_serial
    {
        /// <summary>
        /// The item transaction detail collection starts empty, so it is never null on a new
        /// instance.
        /// </summary>
        public a_write_off_serial()
        {
            this.a_item_tran_detail = new HashSet<a_item_tran_detail>();
        }
    
        public int WriteOffSerialId { get; set; }
        public int WriteOffId { get; set; }
        /// <summary>
        /// A long, unlike the int ids of the write-off and reason it sits beside.
        /// </summary>
        public long ItemSerialId { get; set; }
        public int WriteOffReasonId { get; set; }
        public string Remark { get; set; }
        public bool IsActive { get; set; }
        /// <summary>
        /// Completion is recorded by this flag together with the nullable CompletedBy and
        /// CompletedDate; the class does not keep them consistent.
        /// </summary>
        public bool IsCompleted { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> CompletedBy { get; set; }
        public Nullable<System.DateTime> CompletedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
    
        public virtual a_item_serial a_item_serial { get; set; }
        public virtual ICollection<a_item_tran_detail> a_item_tran_detail { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
        public virtual a_write_off a_write_off { get; set; }
        public virtual a_write_off_reason a_write_off_reason { get; set; }
    }
}

/*
 * Entity header for a write-off in one warehouse, holding its reference, remarks, reason and a set
 * of lifecycle flags. Each flag has its own nullable who-and-when pair. It owns two child
 * collections: custom-field values and per-serial lines. The numbered user references and the
 * warehouse reference are navigation properties alongside the raw ids.
 */
namespace Cyrivel.Data.Model
{
    using System;
    using System.Collections.Generic;
    
    public partial class a_write_off
    {
        /// <summary>
        /// Both child collections start as empty HashSets, so a new instance can have lines added
        /// at once without a null check.
        /// </summary>
        public a_write_off()
        {
            this.a_write_off_ext = new HashSet<a_write_off_ext>();
            this.a_write_off_serial = new HashSet<a_write_off_serial>();
        }
    
        public int WriteOffId { get; set; }
        public int WarehouseId { get; set; }
        public string RefNo { get; set; }
        public string Remark { get; set; }
        /// <summary>
        /// Active, cancelled, approved, rejected and posted are independent bools; the class
        /// enforces no combination or order among them, so code that changes one must set the
        /// matching By and Date fields itself.
        /// </summary>
        public bool IsActive { get; set; }
        public bool IsCancelled { get; set; }
        public bool IsApproved { get; set; }
        public bool IsRejected { get; set; }
        public string RejectedRemark { get; set; }
        public string Reason { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        public Nullable<int> ApprovedBy { get; set; }
        public Nullable<System.DateTime> ApprovedDate { get; set; }
        public Nullable<int> RejectedBy { get; set; }
        public Nullable<System.DateTime> RejectedDate { get; set; }
        public Nullable<int> CancelledBy { get; set; }
        public Nullable<System.DateTime> CancelledDate { get; set; }
        public bool IsPosted { get; set; }
        public Nullable<int> PostedBy { get; set; }
        public Nullable<System.DateTime> PostedDate { get; set; }
    
        /// <summary>
        /// Six numbered user references sit beside the six user-id fields; nothing in this class
        /// says which reference follows which id.
        /// </summary>
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
        public virtual a_user a_user3 { get; set; }
        public virtual a_user a_user4 { get; set; }
        public virtual a_user a_user5 { get; set; }
        public virtual a_warehouse a_warehouse { get; set; }
        public virtual ICollection<a_write_off_ext> a_write_off_ext { get; set; }
        public virtual ICollection<a_write_off_serial> a_write_off_serial { get; set; }
    }
}

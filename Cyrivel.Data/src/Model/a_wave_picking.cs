/*
 * Represents a wave picking header for one warehouse, with a reference number, an integer Type and
 * a remark. Its detail lines are held in a_wave_picking_detail.
 */
namespace Cyrivel.Data.Model
{
    using System;
    using System.Collections.Generic;
    
    public partial class a_wave_picking
    {
        public a_wave_picking()
        {
            this.a_wave_picking_detail = new HashSet<a_wave_picking_detail>();
        }
    
        /// <summary>
        /// The key is a long, unlike the int keys of most other records here, and detail lines
        /// point back to it through a long WavePickingId.
        /// </summary>
        public long WavePickingId { get; set; }
        public int WarehouseId { get; set; }
        public string RefNo { get; set; }
        public int Type { get; set; }
        public string Remark { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        /// <summary>
        /// Completed, cancelled and closed each have a bool plus nullable who and when fields; the
        /// class does not stop more than one of these flags from being true at once.
        /// </summary>
        public bool IsCompleted { get; set; }
        public Nullable<int> CompletedBy { get; set; }
        public Nullable<System.DateTime> CompletedDate { get; set; }
        public bool IsCancelled { get; set; }
        public Nullable<int> CancelledBy { get; set; }
        public Nullable<System.DateTime> CancelledDate { get; set; }
        public bool IsClosed { get; set; }
        public Nullable<int> ClosedBy { get; set; }
        public Nullable<System.DateTime> ClosedDate { get; set; }
    
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
        public virtual a_user a_user3 { get; set; }
        public virtual a_warehouse a_warehouse { get; set; }
        public virtual ICollection<a_wave_picking_detail> a_wave_picking_detail { get; set; }
    }
}

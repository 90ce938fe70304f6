/*
 * Entity row that allocates a decimal quantity from one wave picking detail to one picking detail,
 * with creation and update audit fields and navigation references to both rows and to users.
 */
namespace Cyrivel.Data.Model
{
    using System;
    
    public partial class a_wave_picking_detail_allocation
    {
        public long WavePickingDetailAllocationId { get; set; }
        public long WavePickingDetailId { get; set; }
        public long PickingDetailId { get; set; }
        /// <summary>
        /// Decimal, so an allocation may hold a fractional quantity; nothing here limits its sign
        /// or range.
        /// </summary>
        public decimal Qty { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        /// <summary>
        /// Unlike CreatedBy and CreatedDate, the update pair is nullable, so a row can exist with
        /// no update recorded.
        /// </summary>
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
    
        public virtual a_picking_detail a_picking_detail { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_wave_picking_detail a_wave_picking_detail { get; set; }
    }
}

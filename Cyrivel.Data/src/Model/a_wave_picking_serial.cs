/*
 * Entity row that ties one item serial to a wave picking detail, optionally to a picking serial,
 * and records whether and by whom that serial was put away.
 */
namespace Cyrivel.Data.Model
{
    using System;
    
    public partial class a_wave_picking_serial
    {
        public long WavePickingSerialId { get; set; }
        public long WavePickingDetailId { get; set; }
        /// <summary>
        /// Nullable, so a serial can belong to a wave picking detail without any picking serial
        /// row.
        /// </summary>
        public Nullable<long> PickingSerialId { get; set; }
        public long ItemSerialId { get; set; }
        /// <summary>
        /// The flag and the nullable PutawayBy and PutawayDate are separate columns; nothing in
        /// this class keeps them in step.
        /// </summary>
        public bool IsPutaway { get; set; }
        public Nullable<int> PutawayBy { get; set; }
        public Nullable<System.DateTime> PutawayDate { get; set; }
    
        public virtual a_item_serial a_item_serial { get; set; }
        public virtual a_picking_serial a_picking_serial { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_wave_picking_detail a_wave_picking_detail { get; set; }
    }
}

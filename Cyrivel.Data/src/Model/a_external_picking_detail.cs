namespace Cyrivel.Data.Model
{
    using System;

    /// <summary>
    /// One line of an outside picking order: its line number, the quantity picked so far and the quantity still waiting to be picked.
    /// </summary>
    public class a_external_picking_detail
    {
        public long ExternalPickingDetailId { get; set; }
        public long ExternalPickingId { get; set; }
        public int LineNo { get; set; }
        public decimal PickedQty { get; set; }
        public decimal WaitingQty { get; set; }

        public virtual a_external_picking a_external_picking { get; set; }
    }
}

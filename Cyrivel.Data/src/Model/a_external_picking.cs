namespace Cyrivel.Data.Model
{
    using System;

    /// <summary>
    /// A picking order received from an outside system, by its order number; its lines are in a_external_picking_detail.
    /// </summary>
    public class a_external_picking
    {
        public a_external_picking()
        {
            this.a_external_picking_detail = new System.Collections.Generic.HashSet<a_external_picking_detail>();
        }
        public long ExternalPickingId { get; set; }
        public string OrderNo { get; set; }

        public virtual System.Collections.Generic.ICollection<a_external_picking_detail> a_external_picking_detail { get; set; }
    }
}

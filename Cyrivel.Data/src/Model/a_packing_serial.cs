/*
 * Holds one row that ties a packing (PackingId) to a picked serial (PickingSerialId), with an
 * active flag and create and deactivate audit fields. Its delivery-order serial and item
 * transaction detail collections start empty.
 */
namespace Cyrivel.Data.Model
{
    using System;
    using System.Collections.Generic;
    
    public partial class a_packing_serial
    {
        public a_packing_serial()
        {
            // Both collections start as empty HashSets, so callers can add related rows at once
            // without a null check, and adding the same object twice keeps one entry.
            this.a_delivery_order_serial = new HashSet<a_delivery_order_serial>();
            this.a_item_tran_detail = new HashSet<a_item_tran_detail>();
        }
    
        public long PackingSerialId { get; set; }
        public long PackingId { get; set; }
        public long PickingSerialId { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
    
        public virtual ICollection<a_delivery_order_serial> a_delivery_order_serial { get; set; }
        public virtual ICollection<a_item_tran_detail> a_item_tran_detail { get; set; }
        public virtual a_packing a_packing { get; set; }
        public virtual a_picking_serial a_picking_serial { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
    }
}

/*
 * Describes one packing by its PackingSerial string and TotalPackages count, with an active flag
 * and creation, update and deactivation audit fields. It owns sets of extension values, packing
 * serials and picking serials.
 */
namespace Cyrivel.Data.Model
{
    using System;
    using System.Collections.Generic;
    
    public class a_packing
    {
        /// <summary>
        /// All three sets start empty. TotalPackages is a plain int set separately and is not
        /// derived from a_packing_serial, so a new packing with two serials added still reports 0
        /// until it is assigned.
        /// </summary>
        public a_packing()
        {
            this.a_packing_ext = new HashSet<a_packing_ext>();
            this.a_packing_serial = new HashSet<a_packing_serial>();
            this.a_picking_serial = new HashSet<a_picking_serial>();
        }
    
        public long PackingId { get; set; }
        public string PackingSerial { get; set; }
        public int TotalPackages { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
    
        public virtual ICollection<a_packing_ext> a_packing_ext { get; set; }
        public virtual ICollection<a_packing_serial> a_packing_serial { get; set; }
        public virtual ICollection<a_picking_serial> a_picking_serial { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
    }
}

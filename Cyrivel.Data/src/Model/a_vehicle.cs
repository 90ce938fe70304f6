/*
 * Describes a company vehicle by code and description, with active state and create, update and
 * deactivate audit fields. It has references to delivery orders, delivery-order links,
 * custom-field values and three user records.
 */
namespace Cyrivel.Data.Model
{
    using System;
    using System.Collections.Generic;
    
    public partial class a_vehicle
    {
        /// <summary>
        /// Sets the three collections to empty HashSets, so a newly built vehicle can collect
        /// delivery orders and custom-field values without a null check.
        /// </summary>
        public a_vehicle()
        {
            this.a_delivery_order = new HashSet<a_delivery_order>();
            this.a_delivery_order_vehicle = new HashSet<a_delivery_order_vehicle>();
            this.a_vehicle_ext = new HashSet<a_vehicle_ext>();
        }
    
        public int VehicleId { get; set; }
        public int CompanyId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        /// <summary>
        /// The deactivation fields are nullable and default to null; nothing here sets them when
        /// IsActive changes.
        /// </summary>
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
    
        public virtual a_company a_company { get; set; }
        public virtual ICollection<a_delivery_order> a_delivery_order { get; set; }
        public virtual ICollection<a_delivery_order_vehicle> a_delivery_order_vehicle { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
        public virtual ICollection<a_vehicle_ext> a_vehicle_ext { get; set; }
    }
}

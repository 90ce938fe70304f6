/*
 * Describes a pallet type by code and description, with optional capacity, weight and volume
 * limits, an active flag and audit fields. The a_item_serial rows that use it are gathered in a
 * collection that starts empty.
 */
namespace Cyrivel.Data.Model
{
    using System;
    using System.Collections.Generic;
    
    public partial class a_pallet_type
    {
        public a_pallet_type()
        {
            this.a_item_serial = new HashSet<a_item_serial>();
        }
    
        public int PalletTypeId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// All three limits are nullable, so null means no limit value is stored; nothing in this
        /// class checks a load against them.
        /// </summary>
        public Nullable<decimal> MaxCapacity { get; set; }
        public Nullable<decimal> MaxWeight { get; set; }
        public Nullable<decimal> MaxVolume { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
    
        public virtual ICollection<a_item_serial> a_item_serial { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
    }
}

/*
 * Defines a subscription type by code and description, with an active flag and audit and
 * deactivation fields. It gathers the subscriptions and history rows that use it through
 * SubTypeId.
 */
namespace Cyrivel.Data.Model
{
    using System;
    using System.Collections.Generic;
    
    public partial class a_sub_type
    {
        /// <summary>
        /// Both collections start as empty HashSets, so a new type can collect rows without a null
        /// check.
        /// </summary>
        public a_sub_type()
        {
            this.a_sub_history = new HashSet<a_sub_history>();
            this.a_subscription = new HashSet<a_subscription>();
        }
    
        public int SubTypeId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> LastUpdatedBy { get; set; }
        public Nullable<System.DateTime> LastUpdatedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
        public string DeactivationRemark { get; set; }
    
        public virtual ICollection<a_sub_history> a_sub_history { get; set; }
        /// <summary>
        /// This class ties none of the three a_user references to a specific audit id.
        /// </summary>
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
        public virtual ICollection<a_subscription> a_subscription { get; set; }
    }
}

/*
 * Holds one customer subscription of a given type, with its code, description, email, web and API
 * URLs, an active flag and audit and deactivation fields. It collects its history periods, which
 * point back through SubscriptionId.
 */
namespace Cyrivel.Data.Model
{
    using System;
    using System.Collections.Generic;
    
    public partial class a_subscription
    {
        /// <summary>
        /// The history collection starts empty, so code can add periods to a new subscription
        /// without a null check.
        /// </summary>
        public a_subscription()
        {
            this.a_sub_history = new HashSet<a_sub_history>();
        }
    
        public int SubscriptionId { get; set; }
        public int CustomerId { get; set; }
        public int SubTypeId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public string Email { get; set; }
        public string WebUrl { get; set; }
        public string ApiUrl { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> LastUpdatedBy { get; set; }
        public Nullable<System.DateTime> LastUpdatedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
        public string DeactivationRemark { get; set; }
    
        public virtual a_customer a_customer { get; set; }
        public virtual ICollection<a_sub_history> a_sub_history { get; set; }
        public virtual a_sub_type a_sub_type { get; set; }
        /// <summary>
        /// This class does not match the three a_user references to CreatedBy, LastUpdatedBy or
        /// DeactivatedBy.
        /// </summary>
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
    }
}

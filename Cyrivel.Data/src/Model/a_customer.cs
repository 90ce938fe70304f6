/*
 * Holds one customer of a company: its code, description, group id, three address lines,
 * integration fields and audit fields. It also holds collections of its custom-field values,
 * special requests, item masters, loans, misc records, orders and subscriptions. The constructor
 * gives each of those seven collections an empty HashSet, while the single references stay null
 * until they are set.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Model
{
    public class a_customer
    {
        /// <summary>
        /// Each set is created here so a new customer can take children at once. A HashSet drops a
        /// second add of the same instance.
        /// </summary>
        public a_customer()
        {
            this.a_customer_ext = new HashSet<a_customer_ext>();
            this.a_customer_special_request = new HashSet<a_customer_special_request>();
            this.a_item_master = new HashSet<a_item_master>();
            this.a_loan = new HashSet<a_loan>();
            this.a_misc = new HashSet<a_misc>();
            this.a_order = new HashSet<a_order>();
            this.a_subscription = new HashSet<a_subscription>();
        }
    
        public int CustomerId { get; set; }
        public int CompanyId { get; set; }
        /// <summary>
        /// CustomerGroupId is a non-nullable int, so an unset customer points at group 0. The
        /// a_customer_group reference is a separate property and is not synced with this id.
        /// </summary>
        public int CustomerGroupId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
        /// <summary>
        /// The three address lines are free strings with no required order or format. Any of them
        /// may be left null.
        /// </summary>
        public string AddressLine1 { get; set; }
        public string AddressLine2 { get; set; }
        public string AddressLine3 { get; set; }
        /// <summary>
        /// IntegrationKey is a nullable long, so null means no key. The three Instance strings
        /// beside it are plain text fields that this class neither checks nor links to the key.
        /// </summary>
        public Nullable<long> IntegrationKey { get; set; }
        public string InstanceEndpoint { get; set; }
        public string InstanceUser { get; set; }
        public string InstancePassword { get; set; }
    
        public virtual a_company a_company { get; set; }
        public virtual ICollection<a_customer_ext> a_customer_ext { get; set; }
        public virtual ICollection<a_customer_special_request> a_customer_special_request { get; set; }
        public virtual ICollection<a_item_master> a_item_master { get; set; }
        public virtual ICollection<a_loan> a_loan { get; set; }
        public virtual ICollection<a_misc> a_misc { get; set; }
        public virtual ICollection<a_order> a_order { get; set; }
        public virtual a_customer_group a_customer_group { get; set; }
        public virtual ICollection<a_subscription> a_subscription { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
    }
}

/*
 * Holds one special request for a customer: a code, a description, a Marketer string, an active
 * flag and audit fields. It also holds the order detail rows that refer to it. A new instance
 * starts inactive with CustomerId 0, and its a_user references are independent of the int audit
 * ids.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Model
{
    public class a_customer_special_request
    {
        /// <summary>
        /// a_order_detail starts as an empty HashSet, so order details can be linked to a new
        /// request at once.
        /// </summary>
        public a_customer_special_request()
        {
            this.a_order_detail = new HashSet<a_order_detail>();
        }
    
        public int CustomerSpecialRequestId { get; set; }
        public int CustomerId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Marketer is a free string with no check. It may be null, or hold any text.
        /// </summary>
        public string Marketer { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
    
        public virtual a_customer a_customer { get; set; }
        public virtual ICollection<a_order_detail> a_order_detail { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
    }
}

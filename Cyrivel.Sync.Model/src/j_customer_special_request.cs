/*
 * Plain record for one special request row tied to a customer by CustomerId, with audit fields; no
 * member holds logic.
 */
using System;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Special request of one customer, referenced by order details; Marketer is free text.
    /// </summary>
    public class j_customer_special_request
    {
        public j_customer_special_request()
        {
        }

        public int CustomerSpecialRequestId { get; set; }
        /// <summary>
        /// Non-nullable, so each request holds one customer key; 0 if never set.
        /// </summary>
        public int CustomerId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Holds a string, not an id, so it links to no other row and may be null.
        /// </summary>
        public string Marketer { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
    }
}

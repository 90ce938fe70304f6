/*
 * Entity for a company-scoped write-off reason with a code and description, an active flag, audit
 * fields and a collection of the write-off serial lines that cite it.
 */
namespace Cyrivel.Data.Model
{
    using System;
    using System.Collections.Generic;
    
    public partial class a_write_off_reason
    {
        /// <summary>
        /// The collection starts empty so new reasons can be linked to serial lines without a null
        /// check.
        /// </summary>
        public a_write_off_reason()
        {
            this.a_write_off_serial = new HashSet<a_write_off_serial>();
        }
    
        public int WriteOffReasonId { get; set; }
        /// <summary>
        /// Each reason belongs to one company; nothing here stops the same Code from appearing
        /// twice.
        /// </summary>
        public int CompanyId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        /// <summary>
        /// Deactivation has its own nullable who-and-when pair, separate from the IsActive flag
        /// above.
        /// </summary>
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
    
        public virtual a_company a_company { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
        public virtual ICollection<a_write_off_serial> a_write_off_serial { get; set; }
    }
}

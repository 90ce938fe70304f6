/*
 * Defines a company's dispose reason by code and description, with active state and audit user ids
 * and times. It links to the disposal serial lines that cite it and to its custom-field extension
 * rows.
 */
using System;
using System.Collections.Generic;

namespace Cyrivel.Data.Model
{
    public class a_dispose_reason
    {
        public a_dispose_reason()
        {
            this.a_disposal_serial = new HashSet<a_disposal_serial>();
            // Both collections start empty, so lines and extension values can be added at once;
            // each a_disposal_serial refers back here through its own DisposeReasonId.
            this.a_dispose_reason_ext = new HashSet<a_dispose_reason_ext>();
        }

        public int DisposeReasonId { get; set; }
        public int CompanyId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
        public virtual a_company a_company { get; set; }
        public virtual ICollection<a_disposal_serial> a_disposal_serial { get; set; }
        public virtual ICollection<a_dispose_reason_ext> a_dispose_reason_ext { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
    }
}

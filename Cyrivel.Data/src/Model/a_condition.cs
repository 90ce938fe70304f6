/*
 * Holds one condition record for a company: a code, description, active flag and audit ids and
 * dates. The constructor gives a_qc_serial_result an empty HashSet, so results can be added to a
 * new instance at once. As in the other records, the three a_user references are not tied to the
 * int audit fields, and a new instance starts inactive with CreatedBy 0.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Model
{
    public class a_condition
    {
        public a_condition()
        {
            this.a_qc_serial_result = new HashSet<a_qc_serial_result>();
        }
    
        public int ConditionId { get; set; }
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
        public virtual ICollection<a_qc_serial_result> a_qc_serial_result { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
    }
}

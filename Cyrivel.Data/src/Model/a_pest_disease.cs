/*
 * Lookup row for a pest or disease code scoped to one company (CompanyId), with an active flag and
 * audit fields; QC serial results point at it through the a_qc_serial_result collection.
 */
namespace Cyrivel.Data.Model
{
    using System;
    using System.Collections.Generic;
    
    public partial class a_pest_disease
    {
        public a_pest_disease()
        {
            this.a_qc_serial_result = new HashSet<a_qc_serial_result>();
        }
    
        public int PestDiseaseId { get; set; }
        public int CompanyId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        /// <summary>
        /// Deactivation is shown by IsActive plus these two nullable fields, and setting IsActive
        /// to false does not fill them, so whoever deactivates a row must set all three.
        /// </summary>
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
    
        public virtual a_company a_company { get; set; }
        public virtual ICollection<a_qc_serial_result> a_qc_serial_result { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
    }
}

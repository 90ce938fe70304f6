/*
 * A company-scoped QC reason code and description, with an active flag and audit fields,
 * referenced by QC order serials through QcReasonId.
 */
namespace Cyrivel.Data.Model
{
    using System;
    using System.Collections.Generic;
    
    public partial class a_qc_reason
    {
        public a_qc_reason()
        {
            this.a_qc_order_serial = new HashSet<a_qc_order_serial>();
        }
    
        public int QcReasonId { get; set; }
        public int CompanyId { get; set; }
        /// <summary>
        /// Code is a plain string; nothing in this class makes it unique within CompanyId.
        /// </summary>
        public string Code { get; set; }
        public string Description { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        /// <summary>
        /// As in the other lookups, DeactivatedBy and DeactivatedDate are nullable and are not set
        /// by changing IsActive.
        /// </summary>
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
    
        public virtual a_company a_company { get; set; }
        public virtual ICollection<a_qc_order_serial> a_qc_order_serial { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
    }
}

/*
 * Defines a per-company bloom status with a code and description. QC serial results refer to it
 * through the a_qc_serial_result collection, and it carries an active flag with create, update and
 * deactivate audit fields.
 */
namespace Cyrivel.Data.Model
{
    using System;

    public class a_bloom_status
    {
        /// <summary>
        /// The QC result collection starts empty so results can be added without a null check.
        /// </summary>
        public a_bloom_status()
        {
            this.a_qc_serial_result = new System.Collections.Generic.HashSet<a_qc_serial_result>();
        }
        public int BloomStatusId { get; set; }
        /// <summary>
        /// CompanyId is required, so every status belongs to one company.
        /// </summary>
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

        public virtual System.Collections.Generic.ICollection<a_qc_serial_result> a_qc_serial_result { get; set; }
        public virtual a_company a_company { get; set; }
        /// <summary>
        /// The suffixes on these three a_user properties do not show which ...By field each one
        /// follows.
        /// </summary>
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
    }
}

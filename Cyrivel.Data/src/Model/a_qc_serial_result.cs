/*
 * One QC finding for a QC order serial, marked by three type flags for pest or disease, bloom
 * status and condition. Each flag has an optional id into its lookup, and the row also carries an
 * active flag and audit fields.
 */
namespace Cyrivel.Data.Model
{
    using System;
    
    public partial class a_qc_serial_result
    {
        public int QCSerialResultId { get; set; }
        public int QcOrderSerialId { get; set; }
        /// <summary>
        /// The three flags are independent bools, and nothing in this class ties each flag to its
        /// id or stops several from being set, so a row with TypeCondition true and ConditionId
        /// null passes through this class unchecked.
        /// </summary>
        public bool TypePest_Disease { get; set; }
        public bool TypeBloomStatus { get; set; }
        public bool TypeCondition { get; set; }
        public Nullable<int> PestDiseaseId { get; set; }
        public Nullable<int> BloomStatusId { get; set; }
        public Nullable<int> ConditionId { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
    
        public virtual a_bloom_status a_bloom_status { get; set; }
        public virtual a_condition a_condition { get; set; }
        public virtual a_pest_disease a_pest_disease { get; set; }
        public virtual a_qc_order_serial a_qc_order_serial { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
    }
}

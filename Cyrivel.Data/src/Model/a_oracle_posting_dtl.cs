/*
 * Stores one line under a posting: an EPC string, BlinkCount, and MaxRssi and MinRssi as doubles.
 * It has its own sbyte IsPosted flag and posting fields, separate from the header's. Nothing here
 * checks that MinRssi is not above MaxRssi.
 */
namespace Cyrivel.Data.Model
{
    using System;
    
    public class a_oracle_posting_dtl
    {
        public long PostDtlId { get; set; }
        public long PostId { get; set; }
        public int BlinkCount { get; set; }
        public string EPC { get; set; }
        public double MaxRssi { get; set; }
        public double MinRssi { get; set; }
        public System.DateTime CreateDate { get; set; }
        public sbyte IsPosted { get; set; }
        public Nullable<int> PostedBy { get; set; }
        public Nullable<System.DateTime> PostedDate { get; set; }
        public int CreatedBy { get; set; }
    
        public virtual a_oracle_posting a_oracle_posting { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
    }
}

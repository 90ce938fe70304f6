/*
 * Holds one scan posting header with scan type, time zone, scanner, sequence, BOL, tag number and
 * total scan count, plus the user id and IP address recorded with it. It owns a set of detail rows
 * whose PostId is a long like this one. Posting state sits in IsPosted, PostedDate, PostedBy and
 * PostedCount.
 */
namespace Cyrivel.Data.Model
{
    using System;
    using System.Collections.Generic;
    
    public class a_oracle_posting
    {
        public a_oracle_posting()
        {
            this.a_oracle_posting_dtl = new HashSet<a_oracle_posting_dtl>();
        }
    
        public long PostId { get; set; }
        public string ScanType { get; set; }
        public string LocalTimeZone { get; set; }
        public string ScannerId { get; set; }
        public string ScanSequence { get; set; }
        public string BOL { get; set; }
        public int TagNo { get; set; }
        public int TotalScanCnt { get; set; }
        public string Type { get; set; }
        public int UserId { get; set; }
        public string IpAddress { get; set; }
        /// <summary>
        /// Typed sbyte rather than bool, so it can hold any value from -128 to 127; nothing in the
        /// class limits it to two.
        /// </summary>
        public sbyte IsPosted { get; set; }
        public Nullable<System.DateTime> PostedDate { get; set; }
        public Nullable<int> PostedBy { get; set; }
        public int PostedCount { get; set; }
        public System.DateTime CreateDate { get; set; }
        public int CreatedBy { get; set; }
    
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual ICollection<a_oracle_posting_dtl> a_oracle_posting_dtl { get; set; }
    }
}

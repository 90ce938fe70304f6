/*
 * Records one logged operation with an optional company, client IP, controller, action,
 * description, user and time. It also holds an optional RefId, a Sync flag and exception text, and
 * has no references to other records.
 */
namespace Cyrivel.Data.Model
{
    using System;
    
    public partial class a_system_log
    {
        public long SystemLogId { get; set; }
        public Nullable<int> CompanyId { get; set; }
        public string ClientIP { get; set; }
        public string Controller { get; set; }
        public string Action { get; set; }
        public string Operation { get; set; }
        public string Description { get; set; }
        public string TransactedBy { get; set; }
        public Nullable<System.DateTime> TransactedDate { get; set; }
        public Nullable<long> RefId { get; set; }
        public bool Sync { get; set; }
        public string Exceptions { get; set; }
    }
}

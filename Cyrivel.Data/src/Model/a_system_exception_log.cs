/*
 * Stores one logged error with client IP, version, an IsHHT flag, and module, function and
 * operation names. It also keeps the error text, incoming and outgoing data as strings, and who
 * and when, with no references to other records.
 */
namespace Cyrivel.Data.Model
{
    using System;
    
    public partial class a_system_exception_log
    {
        public long SystemExceptionLogId { get; set; }
        public string ClientIP { get; set; }
        public string Version { get; set; }
        public bool IsHHT { get; set; }
        public string Module { get; set; }
        public string Function { get; set; }
        public string Operation { get; set; }
        public string Error { get; set; }
        public string IncomingData { get; set; }
        public string OutgoingData { get; set; }
        public string TransactedBy { get; set; }
        public Nullable<System.DateTime> TransactedDate { get; set; }
    }
}

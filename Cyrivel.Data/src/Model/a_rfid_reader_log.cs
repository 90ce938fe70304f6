/*
 * Logs one reader error with its code, message, identifier, severity and LogTime. IsResolved and
 * the nullable ResolvedTime let an entry be closed later. LogTime is not nullable and is
 * DateTime.MinValue if never set.
 */
namespace Cyrivel.Data.Model
{
    using System;
    
    public class a_rfid_reader_log
    {
        public long RfidReaderLogId { get; set; }
        public int RfidReaderId { get; set; }
        public string ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
        public string Identifier { get; set; }
        public System.DateTime LogTime { get; set; }
        public string Severity { get; set; }
        public bool IsResolved { get; set; }
        public string Optional { get; set; }
        public Nullable<System.DateTime> ResolvedTime { get; set; }
    
        public virtual a_rfid_reader a_rfid_reader { get; set; }
    }
}

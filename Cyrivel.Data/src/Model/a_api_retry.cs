/*
 * Records one API action kept for retry, with its transaction id, type, action, description and
 * string payload. Here CreatedBy is a string and CreatedDate is nullable, and the class has no
 * navigation links.
 */
namespace Cyrivel.Data.Model
{
    using System;

    public class a_api_retry
    {
        public long ApiRetryId { get; set; }
        public string TransactionId { get; set; }
        public string TranType { get; set; }
        public string Action { get; set; }
        public string Description { get; set; }
        public string Data { get; set; }
        public string CreatedBy { get; set; }
        public Nullable<System.DateTime> CreatedDate { get; set; }
    }
}

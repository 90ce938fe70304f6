using System;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Retry record of a call. CreatedBy is a string and CreatedDate is nullable, as on the entity.
    /// </summary>
    public class j_api_retry
    {
        public j_api_retry()
        {
        }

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

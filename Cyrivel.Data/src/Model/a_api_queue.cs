/*
 * Queues one outgoing API call with its name, path, method, optional timeout and string payload.
 * IsProcessing and IsPosted are separate flags, and PostedDate is nullable.
 */
namespace Cyrivel.Data.Model
{
    using System;

    public class a_api_queue
    {
        public long QueueId { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        public string Method { get; set; }
        /// <summary>
        /// The timeout is in milliseconds, so 30000 means 30 seconds; null leaves it unset.
        /// </summary>
        public Nullable<int> TimeoutMillisec { get; set; }
        public string Data { get; set; }
        public bool IsProcessing { get; set; }
        public bool IsPosted { get; set; }
        public Nullable<System.DateTime> PostedDate { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }

        public virtual a_user a_user { get; set; }
    }
}

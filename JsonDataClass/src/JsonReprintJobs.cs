/*
 * Lists the queue ids to reprint for a user, with an optional printer.
 */
using System.Collections.Generic;

namespace JsonDataClass
{
    public class JsonReprintJobs
    {
        public int? PrinterId { get; set; }
        public List<int> QueueIdList { get; set; }
        public int UserId { get; set; }
    }
}

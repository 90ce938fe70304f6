/*
 * Returns Success, a Message and the ReasonLists list of reasons, which is null until assigned.
 */
using System.Collections.Generic;

namespace JsonDataClass
{
    public class JsonReasonListResp
    {
        public string Message { get; set; }
        public List<JsonReason> ReasonLists { get; set; }
        public bool Success { get; set; }
    }
}

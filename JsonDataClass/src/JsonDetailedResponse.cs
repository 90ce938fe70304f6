/*
 * Detailed reply with HTTP-style code and message fields, user and developer messages, error
 * strings, untyped data and result, and per-item response details.
 */
using System.Collections.Generic;

namespace JsonDataClass
{
    public class JsonDetailedResponse
    {
        public object data { get; set; }
        public List<string> detailed_error { get; set; }
        public string developer_message { get; set; }
        public string http_message { get; set; }
        public int http_meta_code { get; set; }
        public string http_status_code { get; set; }
        /// <summary>
        /// Only this list starts non-null; detailed_error stays null until set.
        /// </summary>
        public List<DetailedResponseFormat> responseDetail { get; set; } = new List<DetailedResponseFormat>();
        public object result { get; set; }
        public ApiStatus status { get; set; }
        public string user_message { get; set; }
    }
}

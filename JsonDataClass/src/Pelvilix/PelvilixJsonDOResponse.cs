/*
 * Response shape with Success, Message, three status strings and a Details list of ResponseList
 * rows.
 */
using System.Collections.Generic;

namespace JsonDataClass.Pelvilix
{
    public class PelvilixJsonDOResponse
    {
        /// <summary>
        /// Starts as an empty list, so Details is non-null unless null is assigned.
        /// </summary>
        public List<ResponseList> Details { get; set; } = new List<ResponseList>();
        public string Message { get; set; }
        public string RETRIEVAL_STATUS { get; set; }
        public bool Success { get; set; }
        public string TOKEN_STATUS { get; set; }
        public string TRAN_STATUS { get; set; }
    }
}

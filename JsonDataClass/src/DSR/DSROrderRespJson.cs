/*
 * Order reply with a code and a message, in which Data starts as an empty list rather than null.
 */
using System.Collections.Generic;

namespace JsonDataClass.DSR
{
    public class DSROrderRespJson
    {
        public string code { get; set; }
        public List<OrderResp> Data { get; set; } = new List<OrderResp>();
        public string msg { get; set; }
    }
}

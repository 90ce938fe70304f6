/*
 * Item order reply with either one Order or an Orders list, a message and a success flag.
 */
using System.Collections.Generic;

namespace JsonDataClass
{
    public class JsonItemOrdersResponse
    {
        public string Message { get; set; }
        public JsonItemOrder Order { get; set; }
        public List<JsonItemOrder> Orders { get; set; }
        public bool Success { get; set; }
    }
}

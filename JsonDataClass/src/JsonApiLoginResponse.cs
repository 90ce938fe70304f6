/*
 * Login reply with a token, the time it stays valid until, a warehouse code, a message and a
 * success flag.
 */
using System;

namespace JsonDataClass
{
    public class JsonApiLoginResponse
    {
        public string Message { get; set; }
        public bool Success { get; set; }
        public string Token { get; set; }
        public DateTime ValidTill { get; set; }
        public string WarehouseCode { get; set; }
    }
}

/*
 * Shorter login reply holding only a token, a message and a success flag, with no validity time.
 */
namespace JsonDataClass
{
    public class JsonApiLoginResponseWithToken
    {
        public string Message { get; set; }
        public bool Success { get; set; }
        public string Token { get; set; }
    }
}

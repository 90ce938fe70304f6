/*
 * Reply wrapping an auth header object with a message and success flag.
 */
namespace JsonDataClass
{
    public class JsonAuthResponse
    {
        public JsonAuth AuthHeader { get; set; }
        public string Message { get; set; }
        public bool Success { get; set; }
    }
}

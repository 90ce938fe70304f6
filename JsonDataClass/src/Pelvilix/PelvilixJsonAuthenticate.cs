/*
 * A Success flag and Message text, plus a nested JsonToken holding the token and its ValidTill
 * time.
 */
namespace JsonDataClass.Pelvilix
{
    public class PelvilixJsonAuthenticate
    {
        public string Message { get; set; }
        public bool Success { get; set; }
        public JsonToken Token { get; set; }
    }
}

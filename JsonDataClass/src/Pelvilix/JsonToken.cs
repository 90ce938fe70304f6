/*
 * Pairs a token string with the ValidTill time it carries; PelvilixJsonAuthenticate nests one of
 * these.
 */
using System;

namespace JsonDataClass.Pelvilix
{
    public class JsonToken
    {
        public string Token { get; set; }
        public DateTime ValidTill { get; set; }
    }
}

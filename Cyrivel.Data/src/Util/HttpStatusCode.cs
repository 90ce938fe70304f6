namespace Cyrivel.Data.Util
{
    /// <summary>
    /// The status texts that a detailed response carries in http_status_code, beside the number in
    /// http_meta_code.
    /// </summary>
    public static class HttpStatusCode
    {
        public const string OK = "OK";
        public const string BAD_REQUEST = "Bad Request";
    }
}

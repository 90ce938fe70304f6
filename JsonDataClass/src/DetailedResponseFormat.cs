/*
 * Per-item outcome, giving an identifier, a message and a success flag.
 */
namespace JsonDataClass
{
    public class DetailedResponseFormat
    {
        public string Identifier { get; set; }
        public string Message { get; set; }
        public bool Success { get; set; }
    }
}

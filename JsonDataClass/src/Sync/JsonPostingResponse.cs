/*
 * Holds a success flag and a message as a reply.
 */
namespace JsonDataClass.Sync
{
    public class JsonPostingResponse
    {
        public string Message { get; set; }
        public bool Success { get; set; }
    }
}

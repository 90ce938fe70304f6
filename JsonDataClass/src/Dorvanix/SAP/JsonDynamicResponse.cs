/*
 * Reply holding success and active flags, a message, and Data kept as a string.
 */
namespace JsonDataClass.Dorvanix.SAP
{
    public class JsonDynamicResponse<T>
    {
        public bool Active { get; set; }
        public string Data { get; set; }
        public string Message { get; set; }
        public bool Success { get; set; }
    }
}

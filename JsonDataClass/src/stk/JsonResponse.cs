/*
 * Minimal reply carrying only a success flag and a message.
 */
namespace JsonDataClass.stk
{
    public class JsonResponse
    {
        public string Message { get; set; }
        public bool Success { get; set; }
    }
}

/*
 * Plain reply that carries a success flag and a message.
 */
namespace JsonDataClass.Dorvanix.V2
{
    public class JsonResponse
    {
        public string Message { get; set; }
        public bool Success { get; set; }
    }
}

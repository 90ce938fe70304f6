/*
 * Generic response whose Data is typed by T, alongside Identifier, Message and Success.
 */
namespace JsonDataClass.PRILENOR
{
    public class JsonResponse<T>
    {
        public T Data { get; set; }
        public string Identifier { get; set; }
        public string Message { get; set; }
        public bool Success { get; set; }
    }
}

/*
 * Success flag plus message; two sibling namespaces also declare a JsonResponse, so qualified
 * names avoid ambiguity.
 */
namespace JsonDataClass.Obrinor
{
    public class JsonResponse
    {
        public string Message { get; set; }
        public bool Success { get; set; }
    }
}

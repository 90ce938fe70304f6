/*
 * Reply wrapping one JsonModel in Data with a success flag; the two-argument constructor sets both
 * at once.
 */
namespace JsonDataClass
{
    public class JsonItemResponse
    {
        public JsonModel Data { get; set; }
        public bool Success { get; set; }

        public JsonItemResponse()
        {
        }

        public JsonItemResponse(bool success, JsonModel data)
        {
            Success = success;
            Data = data;
        }
    }
}

/*
 * Reports an IsError flag, false by default, with a ResponseMessage.
 */
namespace JsonDataClass
{
    public class JsonParentResponse
    {
        public bool IsError { get; set; }
        public string ResponseMessage { get; set; }
    }
}

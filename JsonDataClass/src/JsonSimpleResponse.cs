/*
 * Returns lowercase success and message fields, so case-sensitive mapping needs lowercase keys.
 */
namespace JsonDataClass
{
    public class JsonSimpleResponse
    {
        public string message { get; set; }
        public bool success { get; set; }
    }
}

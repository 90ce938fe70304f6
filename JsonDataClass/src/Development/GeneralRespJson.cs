/*
 * Simple reply made up of a success flag and a message.
 */
namespace JsonDataClass.Development
{
    public class GeneralRespJson
    {
        public string message { get; set; }
        public bool success { get; set; }
    }
}

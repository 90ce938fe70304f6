/*
 * Carries a notification's title, message and destination string.
 */
namespace JsonDataClass
{
    public class NotificationMessageJson
    {
        public string Destination { get; set; }
        public string Message { get; set; }
        public string Title { get; set; }
    }
}

namespace JsonDataClass
{
    public class JsonIncomingNotificationMessage
    {
        public object NotificationMessages { get; set; }
    }
}

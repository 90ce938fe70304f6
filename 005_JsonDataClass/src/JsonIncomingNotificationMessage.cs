namespace JsonDataClass
{
    public class JsonIncomingNotificationMessage
    {
        public string NotificationMessages { get; set; }
    }
}

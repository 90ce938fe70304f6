namespace JsonDataClass
{
    public class JsonIncomingNotificationExt
    {
        public object NotificationExts { get; set; }
    }
}

namespace JsonDataClass
{
    public class JsonIncomingNotificationExt
    {
        public string NotificationExts { get; set; }
    }
}

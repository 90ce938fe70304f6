namespace JsonDataClass
{
    public class JsonIncomingUserNotification
    {
        public string UserNotifications { get; set; }
    }
}

namespace JsonDataClass
{
    public class JsonIncomingUserNotification
    {
        public object UserNotifications { get; set; }
    }
}

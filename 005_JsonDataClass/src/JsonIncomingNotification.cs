namespace JsonDataClass
{
    public class JsonIncomingNotification
    {
        public object Notifications { get; set; }
    }
}

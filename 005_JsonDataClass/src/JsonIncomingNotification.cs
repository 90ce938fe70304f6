namespace JsonDataClass
{
    public class JsonIncomingNotification
    {
        public string Notifications { get; set; }
    }
}

namespace JsonDataClass
{
    public class JsonIncomingNotificationWarehouse
    {
        public string NotificationWarehouses { get; set; }
    }
}

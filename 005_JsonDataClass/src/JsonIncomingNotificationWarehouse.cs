namespace JsonDataClass
{
    public class JsonIncomingNotificationWarehouse
    {
        public object NotificationWarehouses { get; set; }
    }
}

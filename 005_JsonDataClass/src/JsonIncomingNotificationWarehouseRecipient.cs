namespace JsonDataClass
{
    public class JsonIncomingNotificationWarehouseRecipient
    {
        public object NotificationWarehouseRecipients { get; set; }
    }
}

namespace JsonDataClass
{
    public class JsonIncomingNotificationWarehouseRecipient
    {
        public string NotificationWarehouseRecipients { get; set; }
    }
}

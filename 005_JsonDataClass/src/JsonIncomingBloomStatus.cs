namespace JsonDataClass
{
    public class JsonIncomingBloomStatus
    {
        public object BloomStatuses { get; set; }
    }
}

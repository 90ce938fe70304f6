namespace JsonDataClass
{
    public class JsonIncomingBloomStatus
    {
        public string BloomStatuses { get; set; }
    }
}

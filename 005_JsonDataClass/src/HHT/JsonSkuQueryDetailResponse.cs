namespace JsonDataClass.HHT
{
    public class JsonSkuQueryDetailResponse
    {
        public ulong ItemMasterId { get; set; }
    }
}

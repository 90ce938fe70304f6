namespace JsonDataClass.HHT
{
    public class JsonSkuQuery
    {
        public ulong ItemMasterId { get; set; }
    }
}

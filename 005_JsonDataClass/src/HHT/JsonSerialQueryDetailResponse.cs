namespace JsonDataClass.HHT
{
    public class JsonSerialQueryDetailResponse
    {
        public ulong ItemSerialId { get; set; }
    }
}

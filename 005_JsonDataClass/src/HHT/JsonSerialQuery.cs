namespace JsonDataClass.HHT
{
    public class JsonSerialQuery
    {
        public ulong ItemSerialId { get; set; }
    }
}

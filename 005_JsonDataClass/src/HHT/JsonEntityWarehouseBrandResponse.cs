namespace JsonDataClass.HHT
{
    public class JsonEntityWarehouseBrandResponse
    {
        public bool Success { get; set; }
        public object WarehouseBrandMapList { get; set; }
    }
}

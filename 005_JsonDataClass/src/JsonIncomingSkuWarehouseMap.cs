namespace JsonDataClass
{
    public class JsonIncomingSkuWarehouseMap
    {
        public string SkuWarehouseMap { get; set; }
    }
}

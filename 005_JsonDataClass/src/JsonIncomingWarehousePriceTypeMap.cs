namespace JsonDataClass
{
    public class JsonIncomingWarehousePriceTypeMap
    {
        public string WarehousePriceTypeMaps { get; set; }
    }
}

namespace JsonDataClass
{
    public class JsonIncomingWarehousePriceTypeMap
    {
        public object WarehousePriceTypeMaps { get; set; }
    }
}

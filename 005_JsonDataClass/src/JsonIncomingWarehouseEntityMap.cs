namespace JsonDataClass
{
    public class JsonIncomingWarehouseEntityMap
    {
        public object WarehouseEntityMaps { get; set; }
    }
}

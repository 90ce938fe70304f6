namespace JsonDataClass
{
    public class JsonIncomingWarehouseEntityMap
    {
        public string WarehouseEntityMaps { get; set; }
    }
}

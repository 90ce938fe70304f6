namespace JsonDataClass
{
    public class JsonIncomingWarehouse
    {
        public object Warehouses { get; set; }
    }
}

namespace JsonDataClass
{
    public class JsonIncomingWarehouse
    {
        public string Warehouses { get; set; }
    }
}

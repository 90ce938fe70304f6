namespace JsonDataClass
{
    public class JsonIncomingSubWarehouse
    {
        public string SubWarehouses { get; set; }
    }
}

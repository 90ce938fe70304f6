namespace JsonDataClass
{
    public class JsonIncomingSubWarehouse
    {
        public object SubWarehouses { get; set; }
    }
}

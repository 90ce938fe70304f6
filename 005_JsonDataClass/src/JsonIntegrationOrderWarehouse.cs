namespace JsonDataClass
{
    public class JsonIntegrationOrderWarehouse
    {
        public string Code { get; set; }
    }
}

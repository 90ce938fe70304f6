namespace JsonDataClass
{
    public class JsonIncomingCustomField
    {
        public string CustomFields { get; set; }
    }
}

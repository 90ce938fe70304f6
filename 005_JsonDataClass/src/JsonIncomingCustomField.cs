namespace JsonDataClass
{
    public class JsonIncomingCustomField
    {
        public object CustomFields { get; set; }
    }
}

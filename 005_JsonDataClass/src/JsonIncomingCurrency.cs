namespace JsonDataClass
{
    public class JsonIncomingCurrency
    {
        public string Currencies { get; set; }
    }
}

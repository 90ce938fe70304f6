namespace JsonDataClass
{
    public class JsonIncomingCurrency
    {
        public object Currencies { get; set; }
    }
}

namespace JsonDataClass
{
    public class JsonIncomingUnitPrice
    {
        public object UnitPrices { get; set; }
    }
}

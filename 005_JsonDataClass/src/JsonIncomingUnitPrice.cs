namespace JsonDataClass
{
    public class JsonIncomingUnitPrice
    {
        public string UnitPrices { get; set; }
    }
}

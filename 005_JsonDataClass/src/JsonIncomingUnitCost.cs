namespace JsonDataClass
{
    public class JsonIncomingUnitCost
    {
        public object UnitCosts { get; set; }
    }
}

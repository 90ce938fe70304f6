namespace JsonDataClass
{
    public class JsonIncomingUnitCost
    {
        public string UnitCosts { get; set; }
    }
}

namespace JsonDataClass
{
    public class JsonIncomingCondition
    {
        public string Conditions { get; set; }
    }
}

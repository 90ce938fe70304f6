namespace JsonDataClass
{
    public class JsonIncomingCondition
    {
        public object Conditions { get; set; }
    }
}

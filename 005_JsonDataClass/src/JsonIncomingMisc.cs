namespace JsonDataClass
{
    public class JsonIncomingMisc
    {
        public object Miscs { get; set; }
    }
}

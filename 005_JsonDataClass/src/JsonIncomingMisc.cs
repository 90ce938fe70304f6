namespace JsonDataClass
{
    public class JsonIncomingMisc
    {
        public string Miscs { get; set; }
    }
}

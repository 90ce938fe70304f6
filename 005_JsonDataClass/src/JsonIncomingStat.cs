namespace JsonDataClass
{
    public class JsonIncomingStat
    {
        public string Stats { get; set; }
    }
}

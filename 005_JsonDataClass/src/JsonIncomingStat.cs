namespace JsonDataClass
{
    public class JsonIncomingStat
    {
        public object Stats { get; set; }
    }
}

namespace JsonDataClass
{
    public class JsonIncomingPacking
    {
        public string Packings { get; set; }
    }
}

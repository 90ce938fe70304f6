namespace JsonDataClass
{
    public class JsonIncomingPacking
    {
        public object Packings { get; set; }
    }
}

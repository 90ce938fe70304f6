namespace JsonDataClass
{
    public class JsonIncomingPicking
    {
        public string Pickings { get; set; }
    }
}

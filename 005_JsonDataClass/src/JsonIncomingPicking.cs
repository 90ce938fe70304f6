namespace JsonDataClass
{
    public class JsonIncomingPicking
    {
        public object Pickings { get; set; }
    }
}

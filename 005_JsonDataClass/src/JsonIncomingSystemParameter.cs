namespace JsonDataClass
{
    public class JsonIncomingSystemParameter
    {
        public object SystemParams { get; set; }
    }
}

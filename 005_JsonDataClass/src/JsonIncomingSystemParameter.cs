namespace JsonDataClass
{
    public class JsonIncomingSystemParameter
    {
        public string SystemParams { get; set; }
    }
}

namespace JsonDataClass
{
    public class JsonIncomingSystemLayout
    {
        public string SystemLayouts { get; set; }
    }
}

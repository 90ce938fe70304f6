namespace JsonDataClass
{
    public class JsonIncomingSystemLayout
    {
        public object SystemLayouts { get; set; }
    }
}

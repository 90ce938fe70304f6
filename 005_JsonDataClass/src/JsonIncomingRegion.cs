namespace JsonDataClass
{
    public class JsonIncomingRegion
    {
        public object Regions { get; set; }
    }
}

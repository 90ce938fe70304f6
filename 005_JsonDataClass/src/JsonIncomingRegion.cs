namespace JsonDataClass
{
    public class JsonIncomingRegion
    {
        public string Regions { get; set; }
    }
}

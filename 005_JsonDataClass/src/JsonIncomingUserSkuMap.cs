namespace JsonDataClass
{
    public class JsonIncomingUserSkuMap
    {
        public string UserSkuMaps { get; set; }
    }
}

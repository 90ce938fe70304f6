namespace JsonDataClass
{
    public class JsonIncomingUserSkuMap
    {
        public object UserSkuMaps { get; set; }
    }
}

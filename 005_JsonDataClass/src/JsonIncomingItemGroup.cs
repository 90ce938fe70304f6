namespace JsonDataClass
{
    public class JsonIncomingItemGroup
    {
        public string ItemGroups { get; set; }
    }
}

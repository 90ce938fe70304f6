namespace JsonDataClass
{
    public class JsonIncomingItemGroup
    {
        public object ItemGroups { get; set; }
    }
}

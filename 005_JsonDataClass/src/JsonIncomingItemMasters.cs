namespace JsonDataClass
{
    public class JsonIncomingItemMasters
    {
        public object ItemMasters { get; set; }
    }
}

namespace JsonDataClass
{
    public class JsonIncomingItemMasters
    {
        public string ItemMasters { get; set; }
    }
}

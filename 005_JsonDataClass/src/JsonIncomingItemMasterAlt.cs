namespace JsonDataClass
{
    public class JsonIncomingItemMasterAlt
    {
        public object ItemMasterAlts { get; set; }
    }
}

namespace JsonDataClass
{
    public class JsonIncomingItemMasterAlt
    {
        public string ItemMasterAlts { get; set; }
    }
}

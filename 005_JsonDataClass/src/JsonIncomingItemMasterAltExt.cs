namespace JsonDataClass
{
    public class JsonIncomingItemMasterAltExt
    {
        public string ItemMasterAltExts { get; set; }
    }
}

namespace JsonDataClass
{
    public class JsonIncomingItemMasterExt
    {
        public string ItemMasterExts { get; set; }
    }
}

namespace JsonDataClass
{
    public class JsonIncomingItemMasterExt
    {
        public object ItemMasterExts { get; set; }
    }
}

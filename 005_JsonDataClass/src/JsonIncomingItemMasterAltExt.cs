namespace JsonDataClass
{
    public class JsonIncomingItemMasterAltExt
    {
        public object ItemMasterAltExts { get; set; }
    }
}

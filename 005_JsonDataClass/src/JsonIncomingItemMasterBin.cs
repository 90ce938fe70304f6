namespace JsonDataClass
{
    public class JsonIncomingItemMasterBin
    {
        public object ItemMasterBins { get; set; }
    }
}

namespace JsonDataClass
{
    public class JsonIncomingItemMasterBin
    {
        public string ItemMasterBins { get; set; }
    }
}

namespace JsonDataClass
{
    public class JsonIncomingItemMasterHistory
    {
        public string ItemMasterHistories { get; set; }
    }
}

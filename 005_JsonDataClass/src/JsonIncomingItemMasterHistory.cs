namespace JsonDataClass
{
    public class JsonIncomingItemMasterHistory
    {
        public object ItemMasterHistories { get; set; }
    }
}

namespace JsonDataClass.Document.Outbound
{
    public class ItemSerialMovingListModel
    {
        public string Action { get; set; }
        public string DestinationBinCode { get; set; }
        public long ItemSerialId { get; set; }
        public string OriginBinCode { get; set; }
    }
}

/*
 * One serial move entry, with origin and destination bin codes, an unsigned serial id and an int
 * Action.
 */
namespace JsonDataClass.Document.Outbound
{
    public class ItemSerialMovingListModel
    {
        public int Action { get; set; }
        public string DestinationBinCode { get; set; }
        public ulong ItemSerialId { get; set; }
        public string OriginBinCode { get; set; }
    }
}

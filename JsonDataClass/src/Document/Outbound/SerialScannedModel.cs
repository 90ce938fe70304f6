/*
 * One serial scan with serial id, scan id, remark and an unsigned quantity, so negative counts
 * cannot be held.
 */
namespace JsonDataClass.Document.Outbound
{
    public class SerialScannedModel
    {
        public long ItemSerialId { get; set; }
        public string Remark { get; set; }
        public int ScannedId { get; set; }
        public uint ScannedQty { get; set; }
    }
}

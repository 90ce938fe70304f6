/*
 * Describes one serial in a check reply: its ids, encoded EPC, bin, active flag, and delivery and
 * order references. DeliveryOrderId can be null.
 */
namespace JsonDataClass.V2
{
    public class JsonInvalidSerials
    {
        public long ItemSerialId { get; set; }
        public string Serial { get; set; }
        public string EncodedEPC { get; set; }
        public bool IsActive { get; set; }
        public int BinId { get; set; }
        public string DeliveryRefNo { get; set; }
        public long? DeliveryOrderId { get; set; }
        public string OrderRefNo { get; set; }
    }
}

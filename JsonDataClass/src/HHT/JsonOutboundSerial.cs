/*
 * Ids linking one outbound serial to its order, delivery order and picking records, each at both
 * header and detail level.
 */
namespace JsonDataClass.HHT
{
    public class JsonOutboundSerial
    {
        public ulong DeliveryOrderDetailId { get; set; }
        public ulong DeliveryOrderId { get; set; }
        public long DeliveryOrderSerialId { get; set; }
        public ulong OrderDetailId { get; set; }
        public ulong OrderId { get; set; }
        public long PickingDetailId { get; set; }
        public long PickingId { get; set; }
        public ulong PickingSerialId { get; set; }
    }
}

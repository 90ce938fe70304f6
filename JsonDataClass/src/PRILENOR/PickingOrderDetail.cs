/*
 * Like DeliveryOrderDetail, an EPC, serial and status, plus an ItemType string.
 */
namespace JsonDataClass.PRILENOR
{
    public class PickingOrderDetail
    {
        public string EPC { get; set; }
        public string ItemType { get; set; }
        public string Serial { get; set; }
        public string Status { get; set; }
    }
}

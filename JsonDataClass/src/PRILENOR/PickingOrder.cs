using System.Collections.Generic;

namespace JsonDataClass.PRILENOR
{
    /// <summary>
    /// Same order fields as DeliveryOrder; only the detail type differs, adding an ItemType string
    /// per line.
    /// </summary>
    public class PickingOrder
    {
        public List<PickingOrderDetail> Details { get; set; }
        public string EntityCode { get; set; }
        public string RefNo { get; set; }
        public string Transporter { get; set; }
        public int TripID { get; set; }
        public string WarehouseCode { get; set; }
    }
}

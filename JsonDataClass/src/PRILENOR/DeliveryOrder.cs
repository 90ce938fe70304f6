/*
 * Order keyed by the RefNo and TripID pair that the get and delete bodies also carry, plus
 * warehouse, entity and transporter.
 */
using System.Collections.Generic;

namespace JsonDataClass.PRILENOR
{
    public class DeliveryOrder
    {
        public List<DeliveryOrderDetail> Details { get; set; }
        public string EntityCode { get; set; }
        public string RefNo { get; set; }
        public string Transporter { get; set; }
        public int TripID { get; set; }
        public string WarehouseCode { get; set; }
    }
}

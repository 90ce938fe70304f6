using System.Collections.Generic;

namespace JsonDataClass.PRILENOR
{
    public class DeliveryOrder
    {
        public List<DeliveryOrderDetail> Details { get; set; }
        public string RefNo { get; set; }
        public int TripID { get; set; }
    }
}

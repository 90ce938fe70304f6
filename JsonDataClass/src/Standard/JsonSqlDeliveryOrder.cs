using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    /// <summary>
    /// Holds one delivery order by OrderNo and DeliveryOrderNo with its detail lines; OrderDetails
    /// is null until assigned.
    /// </summary>
    public class JsonSqlDeliveryOrder
    {
        public string DeliveryOrderNo { get; set; }
        public List<JsonSqlDeliveryOrderDetails> OrderDetails { get; set; }
        public string OrderNo { get; set; }
    }
}

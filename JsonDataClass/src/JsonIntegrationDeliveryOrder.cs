/*
 * Integration delivery order header: order number, customer, warehouse code, document and update
 * types, posted and cancelled flags, a remark and detail lines, which have no initializer and stay
 * null when absent.
 */
using System.Collections.Generic;

namespace JsonDataClass
{
    public class JsonIntegrationDeliveryOrder
    {
        public bool Cancelled { get; set; }
        public string Customer { get; set; }
        public DeliveryDocType DocType { get; set; }
        public bool IsPosted { get; set; }
        public List<JsonIntegationDeliveryOrderDetails> OrderDetails { get; set; }
        public string OrderNo { get; set; }
        public string Remark { get; set; }
        public UpdateType UpdateType { get; set; }
        public string WarehouseCode { get; set; }
    }
}

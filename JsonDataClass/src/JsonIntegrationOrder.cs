/*
 * Integration order header for a vendor: order number, document and update types, posted and
 * cancelled flags, a remark and detail lines, which start as an empty list.
 */
using System.Collections.Generic;

namespace JsonDataClass
{
    public class JsonIntegrationOrder
    {
        public bool Cancelled { get; set; }
        public ReceivingDocType DocType { get; set; }
        public bool IsPosted { get; set; }
        public List<JsonIntegationOrderDetails> OrderDetails { get; set; } = new List<JsonIntegationOrderDetails>();
        public string OrderNo { get; set; }
        public string Remark { get; set; }
        public UpdateType UpdateType { get; set; }
        public string Vendor { get; set; }
        /// <summary>
        /// Converts implicitly to its Code string, or null for a null object, giving a second way
        /// to name the warehouse beside WarehouseCode.
        /// </summary>
        public JsonIntegrationOrderWarehouse Warehouse { get; set; }
        public string WarehouseCode { get; set; }
    }
}

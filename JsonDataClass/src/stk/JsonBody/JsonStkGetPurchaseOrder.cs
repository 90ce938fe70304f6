/*
 * Holds purchase orders either as a single purchaseOrder or as a purchaseOrders list, next to a
 * lastTimestamp string. Both shapes use the nested PurchaseOrder type, whose PoItems are nested
 * PoItem lines. Ids are long at both levels, and EnterQuantity is a decimal.
 */
using System.Collections.Generic;

namespace JsonDataClass.stk.JsonBody
{
    public class JsonStkGetPurchaseOrder
    {
        public PurchaseOrder purchaseOrder { get; set; }
        public List<PurchaseOrder> purchaseOrders { get; set; }
        public string lastTimestamp { get; set; }

        public class PurchaseOrder
        {
            public long Id { get; set; }
            public string ReferencePONo { get; set; }
            public string SubmitterOutlet { get; set; }
            public string VendorCode { get; set; }
            public string Remarks { get; set; }
            public List<PoItem> PoItems { get; set; }
        }

        public class PoItem
        {
            public long Id { get; set; }
            public string ItemCode { get; set; }
            public string PurchaseUOM { get; set; }
            public decimal EnterQuantity { get; set; }
        }
    }
}

/*
 * Receiving order for posting: unlike the ReceivingOrder used by the put body, it adds EntityCode,
 * WarehouseCode and Remark, and its lines carry code, quantity and UOM.
 */
using System.Collections.Generic;

namespace JsonDataClass.PRILENOR
{
    public class JsonPostReceivingOrderOrderBody
    {
        public int CollectionID { get; set; }
        public List<JsonPostReceivingOrderOrderDetailBody> Details { get; set; }
        public string EntityCode { get; set; }
        public string RefNo { get; set; }
        public string Remark { get; set; }
        public string WarehouseCode { get; set; }
    }
}

/*
 * Carries detail changes for one receiving order, found by RefNo within an entity and warehouse;
 * the list starts null.
 */
using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class UpdateReceivingDetailFormat
    {
        public List<ReceivingUpdateDetailFormat> Details { get; set; }
        public string EntityCode { get; set; }
        public string RefNo { get; set; }
        public string WarehouseCode { get; set; }
    }
}

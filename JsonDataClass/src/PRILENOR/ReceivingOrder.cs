/*
 * Receiving order keyed by CollectionID and RefNo, with EPC, serial and status lines.
 */
using System.Collections.Generic;

namespace JsonDataClass.PRILENOR
{
    public class ReceivingOrder
    {
        public int CollectionID { get; set; }
        public List<ReceivingOrderDetail> Details { get; set; }
        public string RefNo { get; set; }
    }
}

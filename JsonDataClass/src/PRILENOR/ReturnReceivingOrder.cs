/*
 * Return order holding only a RefNo and its detail lines.
 */
using System.Collections.Generic;

namespace JsonDataClass.PRILENOR
{
    public class ReturnReceivingOrder
    {
        public List<ReturnReceivingOrderDetail> Details { get; set; }
        public string RefNo { get; set; }
    }
}

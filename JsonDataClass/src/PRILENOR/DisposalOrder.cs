/*
 * Disposal order with a DocType string and a RefNo, the same fields as WriteOffOrder.
 */
using System.Collections.Generic;

namespace JsonDataClass.PRILENOR
{
    public class DisposalOrder
    {
        public List<DisposalOrderDetail> Details { get; set; }
        public string DocType { get; set; }
        public string RefNo { get; set; }
    }
}

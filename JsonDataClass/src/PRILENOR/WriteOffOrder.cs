/*
 * Write-off order with a DocType and a RefNo, the same fields as DisposalOrder.
 */
using System.Collections.Generic;

namespace JsonDataClass.PRILENOR
{
    public class WriteOffOrder
    {
        public List<WriteOffOrderDetail> Details { get; set; }
        public string DocType { get; set; }
        public string RefNo { get; set; }
    }
}

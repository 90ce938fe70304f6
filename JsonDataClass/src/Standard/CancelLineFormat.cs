/*
 * Lists the CancelLineItem entries within the order named by RefNo.
 */
using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class CancelLineFormat
    {
        public List<CancelLineCancelLineItemFormat> CancelLineItem { get; set; }
        public string RefNo { get; set; }
    }
}

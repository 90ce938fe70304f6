/*
 * Groups a transfer reference and an order date string with their order lines.
 */
using System.Collections.Generic;

namespace JsonDataClass.LorveDex
{
    public class JsonTransferResponseDetail
    {
        public List<JsonOrderDetail> Details { get; set; }
        public string OrderDate { get; set; }
        public string transferRefNo { get; set; }
    }
}

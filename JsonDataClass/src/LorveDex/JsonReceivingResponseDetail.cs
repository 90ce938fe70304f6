/*
 * Groups a receiving reference and an order date string with their order lines.
 */
using System.Collections.Generic;

namespace JsonDataClass.LorveDex
{
    public class JsonReceivingResponseDetail
    {
        public List<JsonOrderDetail> Details { get; set; }
        public string OrderDate { get; set; }
        public string ReceivingRefNo { get; set; }
    }
}

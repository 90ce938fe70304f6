/*
 * Gives an order line by item code, line number and decimal quantity.
 */
namespace JsonDataClass.LorveDex
{
    public class JsonOrderDetail
    {
        public string ItemCode { get; set; }
        public int LineNo { get; set; }
        public decimal Qty { get; set; }
    }
}

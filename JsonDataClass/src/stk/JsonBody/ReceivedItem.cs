/*
 * One line of a goods receipt, with QuantityReceived as a decimal.
 */
namespace JsonDataClass.stk.JsonBody
{
    public class ReceivedItem
    {
        public string ItemCode { get; set; }
        public string ItemName { get; set; }
        public decimal QuantityReceived { get; set; }
        public string Uom { get; set; }
    }
}

/*
 * One sales order line, identified by ItemName rather than by an item code.
 */
namespace JsonDataClass.stk.JsonBody
{
    public class SalesOrderItem
    {
        public string ItemName { get; set; }
        public decimal Quantity { get; set; }
        public string Uom { get; set; }
    }
}

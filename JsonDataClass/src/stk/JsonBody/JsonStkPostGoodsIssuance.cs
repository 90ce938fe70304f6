/*
 * Wraps one sales order, created with the wrapper so SalesOrder starts non-null.
 */
namespace JsonDataClass.stk.JsonBody
{
    public class JsonStkPostGoodsIssuance
    {
        public JsonStkPostGoodsIssuanceSalesOrder SalesOrder { get; set; } = new JsonStkPostGoodsIssuanceSalesOrder();
    }
}

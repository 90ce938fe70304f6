/*
 * Wraps one stock take title, created with the wrapper so it starts non-null.
 */
namespace JsonDataClass.stk.JsonBody
{
    public class JsonStkPostStockAdjustment
    {
        public JsonStkPostStockAdjustmentStocksTakeTitle StocksTakeTitle { get; set; } = new JsonStkPostStockAdjustmentStocksTakeTitle();
    }
}

/*
 * One stock adjustment line, listed under JsonStkPostStockAdjustmentStocksTakeTitle.AdjustItems.
 * AdjustQuantity is a decimal, while AdjustAvailable is an int.
 */
namespace JsonDataClass.stk.JsonBody
{
    public class AdjustItem
    {
        public int AdjustAvailable { get; set; }
        public decimal AdjustQuantity { get; set; }
        public string AdjustType { get; set; }
        public string Barcode { get; set; }
        public string ItemCode { get; set; }
        public string Uom { get; set; }
    }
}

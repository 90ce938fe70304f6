/*
 * Header of a stock adjustment, with outlet, remarks and DateTime as strings and its AdjustItem
 * lines.
 */
using System.Collections.Generic;

namespace JsonDataClass.stk.JsonBody
{
    public class JsonStkPostStockAdjustmentStocksTakeTitle
    {
        public List<AdjustItem> AdjustItems { get; set; }
        public string DateTime { get; set; }
        public string Outlet { get; set; }
        public string Remarks { get; set; }
    }
}

/*
 * A stock bucket whose item list starts empty; Qty is set on its own and is not tied to
 * Details.Count.
 */
using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class StockSummaryInStock
    {
        public List<StockSummaryDetailItem> Details { get; set; } = new List<StockSummaryDetailItem>();
        public int Qty { get; set; }
    }
}

using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class StockSummaryInStock
    {
        public List<StockSummaryDetailItem> Details { get; set; }
        public int Qty { get; set; }
    }
}

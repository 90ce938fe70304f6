using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class StockSummaryOutOfStock
    {
        public List<StockSummaryDetailItem> Details { get; set; }
        public int Qty { get; set; }
    }
}

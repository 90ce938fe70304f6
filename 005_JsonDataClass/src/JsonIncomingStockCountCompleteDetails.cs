using System.Collections.Generic;

namespace JsonDataClass
{
    public class JsonIncomingStockCountCompleteDetails
    {
        public List<string> StockCountCompleteDetails { get; set; }
    }
}

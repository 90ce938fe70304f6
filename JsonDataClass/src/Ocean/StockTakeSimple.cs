/*
 * Stock-take container; the header starts as a new instance, the detail list as null.
 */
using System.Collections.Generic;

namespace JsonDataClass.Ocean
{
    public class StockTakeSimple
    {
        public List<AcStockTakeDSimple> DocumentDetails { get; set; }
        public StockTakeSimpleDocumentHeader DocumentHeader { get; set; } = new StockTakeSimpleDocumentHeader();
    }
}

/*
 * Adjustment container; DocumentHeader is created up front, while DocumentDetails stays null until
 * assigned.
 */
using System.Collections.Generic;

namespace JsonDataClass.Ocean
{
    public class StockAdjustmentSimple
    {
        public List<AcStockAdjustmentDSimple> DocumentDetails { get; set; }
        public StockAdjustmentSimpleDocumentHeader DocumentHeader { get; set; } = new StockAdjustmentSimpleDocumentHeader();
    }
}

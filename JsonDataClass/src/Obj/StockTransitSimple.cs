/*
 * Header-plus-lines container: DocumentHeader is created up front, while DocumentDetails stays
 * null until assigned.
 */
using System.Collections.Generic;

namespace JsonDataClass.Obj
{
    public class StockTransitSimple
    {
        public List<AcStockTransitDSimple> DocumentDetails { get; set; }
        public StockTransitSimpleDocumentHeader DocumentHeader { get; set; } = new StockTransitSimpleDocumentHeader();
    }
}

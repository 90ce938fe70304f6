/*
 * Header-plus-lines container: DocumentHeader is created up front, while DocumentDetails stays
 * null until assigned.
 */
using System.Collections.Generic;

namespace JsonDataClass.Obj
{
    public class StockTransferSimple
    {
        public List<AcStockTransferDSimple> DocumentDetails { get; set; }
        public StockTransferSimpleDocumentHeader DocumentHeader { get; set; } = new StockTransferSimpleDocumentHeader();
    }
}

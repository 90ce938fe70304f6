/*
 * Header-plus-lines container: DocumentHeader starts as a new instance, but DocumentDetails stays
 * null until assigned.
 */
using System.Collections.Generic;

namespace JsonDataClass.Obj
{
    public class StockReceiveSimple
    {
        public List<AcStockReceiveDSimple> DocumentDetails { get; set; }
        public StockReceiveSimpleDocumentHeader DocumentHeader { get; set; } = new StockReceiveSimpleDocumentHeader();
    }
}

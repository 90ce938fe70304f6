/*
 * Goods-receive container; the header starts as a new instance, while DocumentDetails stays null
 * until assigned.
 */
using System.Collections.Generic;

namespace JsonDataClass.Ocean
{
    public class SupplierGoodsReceiveNoteSimple
    {
        public List<AcSupGoodsReceiveNoteDSimple> DocumentDetails { get; set; }
        public SupplierGoodsReceiveNoteSimpleDocumentHeader DocumentHeader { get; set; } = new SupplierGoodsReceiveNoteSimpleDocumentHeader();
    }
}

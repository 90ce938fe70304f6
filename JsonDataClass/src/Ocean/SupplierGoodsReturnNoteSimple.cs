/*
 * Return-note container; the header starts as a new instance, while DocumentDetails stays null
 * until assigned.
 */
using System.Collections.Generic;

namespace JsonDataClass.Ocean
{
    public class SupplierGoodsReturnNoteSimple
    {
        public List<AcSupGoodsReturnNoteDSimple> DocumentDetails { get; set; }
        public SupplierGoodsReturnNoteSimpleDocumentHeader DocumentHeader { get; set; } = new SupplierGoodsReturnNoteSimpleDocumentHeader();
    }
}

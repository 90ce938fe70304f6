/*
 * Return-note header: the receive-note header without the remarks and SupplierDONumber, with its
 * own id, and with RefDocumentNo as a string instead of an int.
 */
using System;

namespace JsonDataClass.Ocean
{
    public class SupplierGoodsReturnNoteSimpleDocumentHeader
    {
        public string AcLocationID { get; set; }
        public string AcSupGoodsReturnNoteMID { get; set; }
        public string AcSupplierID { get; set; }
        public int DocumentCentBalance { get; set; }
        public DateTime DocumentDate { get; set; }
        public int DocumentFinalAmount { get; set; }
        public int DocumentNetAmount { get; set; }
        public string IsConsignmentINStockOnly { get; set; }
        public string RefDocumentNo { get; set; }
    }
}

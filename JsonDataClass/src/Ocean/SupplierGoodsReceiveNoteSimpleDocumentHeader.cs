/*
 * Header of SupplierGoodsReceiveNoteSimple: supplier and location ids, int money totals, a
 * non-nullable DocumentDate, remarks and a SupplierDONumber.
 */
using System;

namespace JsonDataClass.Ocean
{
    public class SupplierGoodsReceiveNoteSimpleDocumentHeader
    {
        public string AcLocationID { get; set; }
        public string AcSupGoodsReceiveNoteMID { get; set; }
        public string AcSupplierID { get; set; }
        public int DocumentCentBalance { get; set; }
        public DateTime DocumentDate { get; set; }
        public int DocumentFinalAmount { get; set; }
        public int DocumentNetAmount { get; set; }
        public string DocumentRemark { get; set; }
        public string ExtraRemark1 { get; set; }
        public string ExtraRemark2 { get; set; }
        public string ExtraRemark3 { get; set; }
        public string ExtraRemark4 { get; set; }
        /// <summary>
        /// Text flag, not bool; its accepted values are not defined in this class.
        /// </summary>
        public string IsConsignmentINStockOnly { get; set; }
        /// <summary>
        /// An int here, whereas the return-note header declares RefDocumentNo as a string.
        /// </summary>
        public int RefDocumentNo { get; set; }
        public string SupplierDONumber { get; set; }
    }
}

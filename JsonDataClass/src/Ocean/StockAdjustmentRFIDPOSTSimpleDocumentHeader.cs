/*
 * Header of StockAdjustmentRFIDPOSTSimple; DocumentDate is a non-nullable DateTime here, so an
 * unset one reads as DateTime.MinValue, not null.
 */
using System;

namespace JsonDataClass.Ocean
{
    public class StockAdjustmentRFIDPOSTSimpleDocumentHeader
    {
        public string AcLocationID { get; set; }
        public string AcRFIDCyrivelStockAdjustmentMID { get; set; }
        public string CreateBy { get; set; }
        public DateTime CreateDate { get; set; }
        /// <summary>
        /// The line class has no type field of its own, so this header value is the only adjustment
        /// type id in the document.
        /// </summary>
        public string DefaultAcRFIDCyrivelStockAdjustmentTypeID { get; set; }
        public DateTime DocumentDate { get; set; }
        public string EditBy { get; set; }
        public DateTime EditDate { get; set; }
        public int Stamp { get; set; }
    }
}

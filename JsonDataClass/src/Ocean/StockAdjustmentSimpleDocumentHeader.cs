/*
 * Header of StockAdjustmentSimple; here DocumentDate is required and EditDate nullable, the
 * reverse of the stock-take header.
 */
using System;

namespace JsonDataClass.Ocean
{
    public class StockAdjustmentSimpleDocumentHeader
    {
        public string AcLocationID { get; set; }
        public string AcStockAdjustmentMID { get; set; }
        public string CreateBy { get; set; }
        public DateTime CreateDate { get; set; }
        public DateTime DocumentDate { get; set; }
        public string EditBy { get; set; }
        public DateTime? EditDate { get; set; }
        public int Stamp { get; set; }
    }
}

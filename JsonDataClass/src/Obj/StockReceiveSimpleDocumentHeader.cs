/*
 * Header of StockReceiveSimple with location, type and audit fields; only DocumentDate is
 * nullable, so an unset CreateDate or EditDate holds DateTime.MinValue.
 */
using System;

namespace JsonDataClass.Obj
{
    public class StockReceiveSimpleDocumentHeader
    {
        public string AcLocationID { get; set; }
        public string AcStockReceiveMID { get; set; }
        public string AcStockReceiveTypeID { get; set; }
        public string CreateBy { get; set; }
        public DateTime CreateDate { get; set; }
        public DateTime? DocumentDate { get; set; }
        public string EditBy { get; set; }
        public DateTime EditDate { get; set; }
        public int Stamp { get; set; }
    }
}

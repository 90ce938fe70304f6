/*
 * Header of StockTransferSimple, naming source and destination locations plus driver, vehicle,
 * free-text remarks and audit fields.
 */
using System;

namespace JsonDataClass.Obj
{
    public class StockTransferSimpleDocumentHeader
    {
        public string AcDriverID { get; set; }
        public string AcLocationIDFrom { get; set; }
        public string AcLocationIDTo { get; set; }
        public string AcStockTransferMID { get; set; }
        public string AcVehicleID { get; set; }
        public string CreateBy { get; set; }
        public DateTime CreateDate { get; set; }
        /// <summary>
        /// Nullable, so it stays null when unset, while CreateDate and EditDate fall back to
        /// DateTime.MinValue.
        /// </summary>
        public DateTime? DocumentDate { get; set; }
        public string DocumentRemark { get; set; }
        public string EditBy { get; set; }
        public DateTime EditDate { get; set; }
        public string ExtraRemark1 { get; set; }
        public string ExtraRemark2 { get; set; }
        public string ExtraRemark3 { get; set; }
        public string ExtraRemark4 { get; set; }
        /// <summary>
        /// A string here, unlike the int RefDocumentNo on the supplier goods-receive header.
        /// </summary>
        public string RefDocumentNo { get; set; }
        public int Stamp { get; set; }
    }
}

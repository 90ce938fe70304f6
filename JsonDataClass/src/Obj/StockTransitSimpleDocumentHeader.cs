/*
 * Header of StockTransitSimple with from, to and transit locations and audit fields; DocumentDate
 * alone is nullable.
 */
using System;

namespace JsonDataClass.Obj
{
    public class StockTransitSimpleDocumentHeader
    {
        public string AcLocationIDFrom { get; set; }
        public string AcLocationIDTo { get; set; }
        public string AcLocationIDTransit { get; set; }
        public string AcStockTransitMID { get; set; }
        public string CreateBy { get; set; }
        public DateTime CreateDate { get; set; }
        public DateTime? DocumentDate { get; set; }
        public string EditBy { get; set; }
        public DateTime EditDate { get; set; }
        /// <summary>
        /// Held as text rather than bool, so no set of allowed values is enforced here.
        /// </summary>
        public string IsOutstanding { get; set; }
        public int Stamp { get; set; }
    }
}

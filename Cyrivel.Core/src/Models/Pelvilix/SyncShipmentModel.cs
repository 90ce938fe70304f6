/*
 * Holds one shipment record as string properties set by callers, plus five public fields that
 * start with fixed strings; the class has no methods or checks.
 */
using System.Web;

namespace Cyrivel.Core.Models.Pelvilix
{
    public class SyncShipmentModel
    {
        public string WHLO { get; set; }
        public string RIDN { get; set; }
        public string PLSX { get; set; }

        public string OEND { get; set; }
        public string RIDL { get; set; }

        public string ITNO { get; set; }
        public string QTYP { get; set; }
        public string RIDI { get; set; }
        public string TOKEN_STATUS { get; set; }

        public string TRAN_STATUS { get; set; }


        /// <summary>
        /// These are public fields, not properties, and each new instance starts with the same
        /// fixed string until a caller assigns another.
        /// </summary>
        public string PRFL = "*EXE";
        public string E0PA = "PELVILIX";
        public string E065 = "DO";
        public string WHSL = "M1APRV";
        public string PACT = "BOX";
    }
}

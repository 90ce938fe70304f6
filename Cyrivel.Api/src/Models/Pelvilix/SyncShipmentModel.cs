/*
 * Flat model with no detail list and no explicit constructor, carrying a single ITNO. PACT
 * defaults to "BOX".
 */
namespace Cyrivel.Api.Models.Pelvilix
{
    public class SyncShipmentModel
    {
        public string PRFL = "*EXE";
        public string E0PA = "PELVILIX";
        public string E065 = "DO";
        public string WHSL = "M1APRV";
        public string PACT = "BOX";

        public string WHLO { get; set; }
        public string ITNO { get; set; }
        public string QTYP { get; set; }
        public string RIDN { get; set; }
        public string RIDL { get; set; }
        public string RIDI { get; set; }
        public string PLSX { get; set; }
        /// <summary>
        /// OEND and BANO have no defaults here and stay null until set.
        /// </summary>
        public string OEND { get; set; }
        public string BANO { get; set; }
    }
}

/*
 * Holds a header of defaulted fields and caller-set properties, plus a list of detail rows, shaped
 * like the adjustment model. Here TRTP defaults to "MVL" and WHSL to empty, while TWSL is left for
 * the caller to set.
 */
using System.Collections.Generic;
namespace Cyrivel.Api.Models.Pelvilix
{
    public class SyncInventoryHoldModel
    {
        public string CONO = "100";
        public string PACN = "1";
        public string E0PA = "PELVILIX";
        public string E0PB = "PELVILIX";
        public string E065 = "DO";

        public string WHLO { get; set; }
        /// <summary>
        /// ITNO, ALQT and DLQT appear both on this header and on each detail row. Nothing in this
        /// class keeps the two levels in step.
        /// </summary>
        public string ITNO { get; set; }


        public string CUNO = "";
        public string WHSL = "";
        public string BANO = "";
        public string CAMU = "";
        public string TRTP = "MVL";
        public string TWSL { get; set; }
        public string ALQT { get; set; }
        public string DLQT { get; set; }
        public string PRFL = "*EXE";

        public string RESP { get; set; }
        public string RORN { get; set; }
        public string RPDT { get; set; }
        public string MSGN { get; set; }

        public List<SyncInventoryHoldDetail> SyncInventoryHoldDetails { get; set; }
        /// <summary>
        /// The list is kept by reference, not copied.
        /// </summary>
        public SyncInventoryHoldModel(List<SyncInventoryHoldDetail> syncInventoryHoldDetails)
        {
            SyncInventoryHoldDetails = syncInventoryHoldDetails;
        }
    }
    public class SyncInventoryHoldDetail
    {
        public string ITNO { get; set; }
        public string ALQT { get; set; }
        public string DLQT { get; set; }
    }
}

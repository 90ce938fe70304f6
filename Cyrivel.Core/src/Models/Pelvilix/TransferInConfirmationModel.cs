/*
 * Holds one header record of string properties and fixed-value public fields, together with a list
 * of detail lines. The header owns the list through its two constructors. Each detail line has its
 * own transfer and message status strings, separate from the header's status properties.
 */
using System.Collections.Generic;

namespace Cyrivel.Core.Models.Pelvilix
{
    public class TransferInConfirmationModel
    {
        public string SUNO { get; set; }
        public string WHLO { get; set; }
        public string MSGN { get; set; }
        public string RIDN { get; set; }
        public string TOKEN_STATUS { get; set; }
        public string HEAD_STATUS { get; set; }
        public string PACK_STATUS { get; set; }
        public string PACK_MSGN_SENT { get; set; }
        public string CONF_STATUS { get; set; }
        public string MSGN_STATUS { get; set; }
        /// <summary>
        /// Public fields, not properties, set to fixed strings; every new instance carries these
        /// values until a caller overwrites them.
        /// </summary>
        public string CONO = "100";
        public string E0PA =  "PELVILIX";
        public string E0PB = "PELVILIX";
        public string QLFR = "50";
        public string E065 = "DO";
        public string PACN = "1";
        public string Fixed_WHSL = "M1APRV";
        public string TTYP = "50";
        public string PRFL = "*EXE";
        public List<TransferInConfirmationDetail> TransferInConfirmationDetails { get; set; }

        /// <summary>
        /// Keeps the caller's list reference as given, so later changes to that list show here, and
        /// passing null leaves the property null.
        /// </summary>
        public TransferInConfirmationModel(List<TransferInConfirmationDetail> transferInConfirmationDetails)
        {
            TransferInConfirmationDetails = transferInConfirmationDetails;
        }
        /// <summary>
        /// Starts with an empty list so callers can add detail lines at once without a null check.
        /// </summary>
        public TransferInConfirmationModel()
        {
            TransferInConfirmationDetails = new List<TransferInConfirmationDetail>();
        }
    }

    /// <summary>
    /// One line under the header, with every value held as a string.
    /// </summary>
    public class TransferInConfirmationDetail
    {
        public string RIDI { get; set; }
        public string DLIX { get; set; }
        public string RIDL { get; set; }
        public string ITNO { get; set; }
        public string RVQA { get; set; }
        public string RPDT { get; set; }
        public string TRAN_STATUS { get; set; }
        public string MSGN_SENT { get; set; }
        public string MSGN_STATUS { get; set; }
    }
}

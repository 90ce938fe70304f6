/*
 * Holds a header of fixed defaults and caller-set WHLO, SUNO and MSGN, plus a list of
 * TransferInConfirmationDetail rows passed in at construction.
 */
using System.Collections.Generic;
namespace Cyrivel.Api.Models.Pelvilix
{
    public class TransferInConfirmationModel
    {
        public string CONO = "100";
        public string WHSL = "M1APRV";
        public string PRFL = "*EXE"; 
        /// <summary>
        /// QLFR and TTYP both default to "50". They are separate fields, so changing one leaves the
        /// other as it is.
        /// </summary>
        public string QLFR = "50";
        public string E0PA = "PELVILIX";
        public string E0PB = "PELVILIX";
        public string E065 = "DO";
        public string PACN = "1";
        public string TTYP = "50";
        public string WHLO { get; set; }
        public string SUNO { get; set; }
        public string BANO = "";
        public string CAMU = "";
        public string MSGN { get; set; }
        public List<TransferInConfirmationDetail> TransferInConfirmationDetails { get; set; }
        /// <summary>
        /// Stores the given list reference; null is not rejected.
        /// </summary>
        public TransferInConfirmationModel(List<TransferInConfirmationDetail> transferInConfirmationDetails)
        {
            TransferInConfirmationDetails = transferInConfirmationDetails;
        }
    }
}

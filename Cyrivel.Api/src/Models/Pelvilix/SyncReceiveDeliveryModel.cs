/*
 * Gathers header values and a list of AddPoReceipt items. Here E065 defaults to "POR" rather than
 * "DO". PACN has no default and is left for the caller to set, unlike the "1" used in the other
 * models.
 */
using System.Collections.Generic;
namespace Cyrivel.Api.Models.Pelvilix
{
    public class SyncReceiveDeliveryModel
    {
        public string CONO = "100";
        public string E0PA = "PELVILIX";
        public string E065 = "POR";
        public string WHSL = "M1APRV";

        public string EXPI { get; set; }
        public string RPDT { get; set; }
        public string WHLO { get; set; }
  
        public string SUNO { get; set; }
        public string SUDO { get; set; }

        public string MSGN { get; set; }

        public string PRFL = "*EXE";
        public string BANO = "";
        public string GEDT = "";
        public string GETM = "";
        /// <summary>
        /// Numeric-looking defaults such as "0" are stored as strings, like every scalar value in
        /// this class.
        /// </summary>
        public string SUTY = "0";
        public string RIDX = "0";
        public string OEND = "0";
        public string BREF = "0";
        public string BRE2 = "0";

        public string PACN { get; set; }
        public List<AddPoReceipt> AddPoReceipts { get; set; }
        public SyncReceiveDeliveryModel(List<AddPoReceipt> addPoReceipt)
        {
            AddPoReceipts = addPoReceipt;
        }

    }
}

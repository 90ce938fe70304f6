/*
 * Carries an inventory-adjustment message as a header with fixed defaults, plus a list of item
 * detail lines that each hold their own quantity, message and status strings.
 */
using System.Collections.Generic;

namespace Cyrivel.Core.Models.Pelvilix
{
    public class SyncInventoryAdjustmentModel
    {
        /// <summary>
        /// The header defaults are field initializers, so they are set on each new instance before
        /// the constructor body runs.
        /// </summary>
        public string CONO = "100";
        public string WHSL { get; set; }
        public string WHLO { get; set; }
        public string CUNO { get; set; }
        public string PACN = "1";
        public string RORN { get; set; }
        public string E0PA = "PELVILIX";
        public string E0PB = "PELVILIX";
        public string E065 = "DO";
        public string RPDT { get; set; }
        /// <summary>
        /// Read from appSettings once, when the type is first used. RESP falls back to "SV.APIUSER"
        /// when the key is missing or empty.
        /// </summary>
        public static string M3_userid = System.Configuration.ConfigurationManager.AppSettings["M3_userid"];
        public string RESP = !string.IsNullOrEmpty(M3_userid) ? M3_userid : "SV.APIUSER";
        public string PRFL = "*EXE";
        public string MSGN { get; set; }
        public string TOKEN_STATUS { get; set; }
        public string CONF_STATUS { get; set; }

        public List<SyncInventoryAdjustmentDetail> SyncInventoryAdjustmentDetails { get; set; }

        /// <summary>
        /// Starts with an empty, non-null detail list so that callers can add lines directly.
        /// </summary>
        public SyncInventoryAdjustmentModel()
        {
            SyncInventoryAdjustmentDetails = new List<SyncInventoryAdjustmentDetail>();
        }
    }

    public class SyncInventoryAdjustmentDetail
    {
        public string ITNO { get; set; }
        public string ALQT { get; set; }
        public string TRTP { get; set; }
        public string DLQT { get; set; }
        public string MSGN { get; set; }
        public string MSGN_SENT { get; set; }
        public string TRAN_STATUS { get; set; }
        public string MSGN_STATUS { get; set; }
    }
}

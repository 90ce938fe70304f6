using System.Collections.Generic;

namespace Cyrivel.Core.Models.Pelvilix
{
    /// <summary>
    /// A delivery/transfer posted to the ERP: a head, one AddDO line per detail, then a
    /// confirmation of the message number (MSGN) that the head returned.
    /// The field names are the ERP's query parameter names.
    /// </summary>
    public class DODNAdjustmentModel
    {
        /// <summary>
        /// Company number sent with every request, fixed at "100" unless set otherwise.
        /// </summary>
        public string CONO = "100";
        public string PRFL { get; set; }
        public string WHLO { get; set; }
        public string WHSL { get; set; }
        public string TWSL { get; set; }
        public string E0PA { get; set; }
        public string E0PB { get; set; }
        public string E065 { get; set; }
        public string CUNO { get; set; }
        public string RORN { get; set; }
        public string RPDT { get; set; }
        public string PACN { get; set; }
        public string RESP { get; set; }
        public string MSGN { get; set; }
        public string TOKEN_STATUS { get; set; }
        public string CONF_STATUS { get; set; }
        public List<DODNAdjustmentDetails> DODNAdjustmentDetails { get; set; }
    }

    public class DODNAdjustmentDetails
    {
        public string ITNO { get; set; }
        public string ALQT { get; set; }
        public string DLQT { get; set; }
        public string TRTP { get; set; }
        public string MSGN_SENT { get; set; }
        public string MSGN_STATUS { get; set; }
        public string TRAN_STATUS { get; set; }
    }

    /// <summary>The confirmation call for a message number returned by the ERP.</summary>
    public class DODNAdjustmentConfirmationModel
    {
        /// <summary>
        /// Company number sent with every request, fixed at "100" unless set otherwise.
        /// </summary>
        public string CONO = "100";
        public string PRFL { get; set; }
        public string MSGN { get; set; }
    }
}

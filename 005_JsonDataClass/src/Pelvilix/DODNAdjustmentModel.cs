using System.Collections.Generic;

namespace JsonDataClass.Pelvilix
{
    public class DODNAdjustmentModel
    {
        public string CONF_STATUS { get; set; }
        public string CONO { get; set; }
        public string CUNO { get; set; }
        public List<DODNAdjustmentDetails> DODNAdjustmentDetails { get; set; }
        public string E065 { get; set; }
        public string E0PA { get; set; }
        public string E0PB { get; set; }
        public string MSGN { get; set; }
        public string PACN { get; set; }
        public string RESP { get; set; }
        public string RORN { get; set; }
        public string RPDT { get; set; }
        public string TOKEN_STATUS { get; set; }
        public string TWSL { get; set; }
        public string WHLO { get; set; }
        public string WHSL { get; set; }
    }
}

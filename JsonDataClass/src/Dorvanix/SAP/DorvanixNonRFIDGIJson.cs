/*
 * Header for a NonRFIDGI posting: the SAPGINumber, supplying and receiving sites, and document and
 * posting dates kept as strings, with its lines in Details.
 */
using System.Collections.Generic;

namespace JsonDataClass.Dorvanix.SAP
{
    public class DorvanixNonRFIDGIJson
    {
        public List<DorvanixNonRFIDGIDetailJson> Details { get; set; }
        public string DocumentDate { get; set; }
        public string PostingDate { get; set; }
        public string ReceivingSite { get; set; }
        public string SAPGINumber { get; set; }
        public string SupplyingSite { get; set; }
    }
}

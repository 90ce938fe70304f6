/*
 * PO header with number, type, status, remark, vendor code and name, receiving site and SLOC, and
 * PODate and PlannedDelDate held as strings.
 */
using System.Collections.Generic;

namespace JsonDataClass.Dorvanix.SAP
{
    public class DorvanixPOJson
    {
        /// <summary>
        /// Null until assigned, unlike the empty-list defaults in the scanning payloads.
        /// </summary>
        public List<DorvanixPODetailJson> Details { get; set; }
        public string PlannedDelDate { get; set; }
        public string PODate { get; set; }
        public string PONumber { get; set; }
        public string PORemark { get; set; }
        public string POType { get; set; }
        public string ReceivingSite { get; set; }
        public string ReceivingSLOC { get; set; }
        public string Status { get; set; }
        public string VendorCode { get; set; }
        public string VendorName { get; set; }
    }
}

/*
 * Advance shipping notice whose header holds ASN, PO and delivery numbers, carrier, supplier and
 * sites. It has two lists: Details keyed by ASN line and ItemDetails keyed by SKU alone.
 */
using System.Collections.Generic;

namespace JsonDataClass.Dorvanix.SAP
{
    public class DorvanixASNJson
    {
        /// <summary>
        /// ASNDate and PODate are strings, so no date format is checked here.
        /// </summary>
        public string ASNDate { get; set; }
        public string ASNNumber { get; set; }
        public string ASNType { get; set; }
        public string CarrierName { get; set; }
        public string CyrivelReferenceNumber { get; set; }
        public string DeliveryNo { get; set; }
        public List<DorvanixASNDetailJson> Details { get; set; }
        public string HeaderText { get; set; }
        public string HUDocNo { get; set; }
        /// <summary>
        /// Neither list has an initializer, so both start null.
        /// </summary>
        public List<DorvanixASNItemDetailJson> ItemDetails { get; set; }
        public string PODate { get; set; }
        public string PONumber { get; set; }
        public string ReceivingSite { get; set; }
        public string StorageLocationCode { get; set; }
        public string Supplier { get; set; }
        public string SupplyingSite { get; set; }
    }
}

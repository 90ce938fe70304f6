/*
 * Outbound order header with number, reference, type, supplying and receiving sites, and delivery
 * and document dates as unparsed strings. Its lines are in Details, which starts null.
 */
using System.Collections.Generic;

namespace JsonDataClass.Dorvanix.SAP
{
    public class DorvanixOutboundOrderJson
    {
        public string DeliveryDate { get; set; }
        public List<DorvanixOutboundOrderDetailJson> Details { get; set; }
        public string DocumentDate { get; set; }
        public string OrderNumber { get; set; }
        public string OrderRef { get; set; }
        public string OrderType { get; set; }
        public string ReceivingSite { get; set; }
        public string SupplyingSite { get; set; }
    }
}

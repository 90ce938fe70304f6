/*
 * Outbound scan header with order number, document type, scan date and warehouse id. Details is a
 * single string here, not a list.
 */
using System;

namespace JsonDataClass.Dorvanix.SAP
{
    public class DorvanixOutboundScanningJson
    {
        public string Details { get; set; }
        public string DocType { get; set; }
        public string OrderNumber { get; set; }
        public DateTime ScannedDate { get; set; }
        public int WarehouseId { get; set; }
    }
}

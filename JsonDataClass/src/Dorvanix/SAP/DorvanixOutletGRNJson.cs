/*
 * Marks an order as received, giving its document type, order number and receipt date.
 */
using System;

namespace JsonDataClass.Dorvanix.SAP
{
    public class DorvanixOutletGRNJson
    {
        public string DocType { get; set; }
        public string OrderNumber { get; set; }
        public DateTime ReceiptDate { get; set; }
    }
}

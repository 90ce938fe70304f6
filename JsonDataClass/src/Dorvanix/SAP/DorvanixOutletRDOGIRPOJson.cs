/*
 * Order reference with a document type, an order date and a posting date. Both dates are
 * non-nullable, so absent ones read as DateTime.MinValue.
 */
using System;

namespace JsonDataClass.Dorvanix.SAP
{
    public class DorvanixOutletRDOGIRPOJson
    {
        public string CyrivelOrderNumber { get; set; }
        public string DocType { get; set; }
        public DateTime OrderDate { get; set; }
        public DateTime PostingDate { get; set; }
    }
}

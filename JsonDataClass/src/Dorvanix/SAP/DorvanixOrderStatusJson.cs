/*
 * Reports an order's status, deletion flag, document type and ASNType, each held as a free string.
 */
namespace JsonDataClass.Dorvanix.SAP
{
    public class DorvanixOrderStatusJson
    {
        public string ASNType { get; set; }
        public string DeletionFlag { get; set; }
        public string DocType { get; set; }
        public string OrderNumber { get; set; }
        public string Status { get; set; }
    }
}

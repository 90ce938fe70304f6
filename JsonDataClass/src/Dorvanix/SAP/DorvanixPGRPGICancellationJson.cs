/*
 * Cancellation request that names only a document type and an order number.
 */
namespace JsonDataClass.Dorvanix.SAP
{
    public class DorvanixPGRPGICancellationJson
    {
        public string DocType { get; set; }
        public string OrderNumber { get; set; }
    }
}

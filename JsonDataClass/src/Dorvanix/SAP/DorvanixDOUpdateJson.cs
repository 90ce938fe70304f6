/*
 * Links a DONumber to an order number and order type, all held as strings.
 */
namespace JsonDataClass.Dorvanix.SAP
{
    public class DorvanixDOUpdateJson
    {
        public string DONumber { get; set; }
        public string OrderNumber { get; set; }
        public string OrderType { get; set; }
    }
}

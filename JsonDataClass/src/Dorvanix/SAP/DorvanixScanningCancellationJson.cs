/*
 * Cancels scanning for one order, given its number, its type and a numeric warehouse id.
 */
namespace JsonDataClass.Dorvanix.SAP
{
    public class DorvanixScanningCancellationJson
    {
        public string OrderNumber { get; set; }
        public string OrderType { get; set; }
        public int WarehouseId { get; set; }
    }
}

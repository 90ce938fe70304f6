/*
 * Pairs a warehouse code with its numeric warehouse id.
 */
namespace JsonDataClass.Dorvanix.SAP.Functions.ASN
{
    public class WarehouseJson
    {
        public string WarehouseCode { get; set; }
        public int WarehouseId { get; set; }
    }
}

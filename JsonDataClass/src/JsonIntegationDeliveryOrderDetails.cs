/*
 * One integration delivery order line: item and unit codes, ordered quantity, remarks and a cancel
 * flag.
 */
namespace JsonDataClass
{
    public class JsonIntegationDeliveryOrderDetails
    {
        public bool IsCancelled { get; set; }
        public string ItemMasterCode { get; set; }
        public string ItemUomCode { get; set; }
        public decimal OrderQty { get; set; }
        public string Remarks { get; set; }
    }
}

/*
 * Holds ordered, received and posted quantities for one SKU on one document, all decimal, with the
 * warehouse given both as a string and as an int WarehouseId.
 */
namespace JsonDataClass.Pelvilix
{
    public class IntegrationDiscrepancyFormat
    {
        public long DocId { get; set; }
        public string DocNo { get; set; }
        public string DocType { get; set; }
        public decimal OrderQty { get; set; }
        public decimal PostedQty { get; set; }
        public decimal ReceivedQty { get; set; }
        public string Warehouse { get; set; }
        public int WarehouseId { get; set; }
        public string SKU { get; set; }
    }
}

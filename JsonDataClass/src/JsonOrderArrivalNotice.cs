/*
 * Points to an order by 64-bit id, reference and document type, in a warehouse, with optional
 * sub-warehouse ids.
 */
namespace JsonDataClass
{
    public class JsonOrderArrivalNotice
    {
        public long OrderId { get; set; }
        public string RefNo { get; set; }
        public string DocType { get; set; }
        public int WarehouseId { get; set; }
        public int? SubWarehouseId { get; set; }
        public int? DestinationSubWarehouseId { get; set; }
    }
}

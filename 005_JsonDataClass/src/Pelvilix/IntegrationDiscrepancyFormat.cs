namespace JsonDataClass.Pelvilix
{
    public class IntegrationDiscrepancyFormat
    {
        public long DocId { get; set; }
        public string DocNo { get; set; }
        public string DocType { get; set; }
        public long? OrderQty { get; set; }
        public long? PostedQty { get; set; }
        public long? ReceivedQty { get; set; }
        public string Warehouse { get; set; }
        public int WarehouseId { get; set; }
    }
}

namespace JsonDataClass
{
    public class JsonItemSerialListWarehouse
    {
        public string Code { get; set; }
        public int CompanyId { get; set; }
        public string GetWarehouse { get; set; }
        public long Id { get; set; }
        public string WarehouseCode { get; set; }
        public int? WarehouseId { get; set; }
    }
}

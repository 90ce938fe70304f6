namespace JsonDataClass
{
    public class JsonOrderQueryWarehouse
    {
        public string Code { get; set; }
        public string GetWarehouse { get; set; }
        public int WarehouseId { get; set; }
    }
}

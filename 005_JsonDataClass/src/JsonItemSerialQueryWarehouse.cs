namespace JsonDataClass
{
    public class JsonItemSerialQueryWarehouse
    {
        public string Code { get; set; }
        public int WarehouseId { get; set; }
    }
}

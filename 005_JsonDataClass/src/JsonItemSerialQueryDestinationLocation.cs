namespace JsonDataClass
{
    public class JsonItemSerialQueryDestinationLocation
    {
        public string Code { get; set; }
        public int WarehouseId { get; set; }
    }
}

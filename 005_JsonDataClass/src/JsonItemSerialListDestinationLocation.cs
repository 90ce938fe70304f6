namespace JsonDataClass
{
    public class JsonItemSerialListDestinationLocation
    {
        public bool IsVSFA { get; set; }
        public int WarehouseId { get; set; }
    }
}

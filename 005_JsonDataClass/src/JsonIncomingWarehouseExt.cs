namespace JsonDataClass
{
    public class JsonIncomingWarehouseExt
    {
        public string WarehouseExts { get; set; }
    }
}

namespace JsonDataClass
{
    public class JsonIncomingWarehouseExt
    {
        public object WarehouseExts { get; set; }
    }
}

namespace JsonDataClass
{
    public class JsonIncomingVendorExt
    {
        public object VendorExts { get; set; }
    }
}

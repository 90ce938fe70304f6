namespace JsonDataClass
{
    public class JsonIncomingVendorExt
    {
        public string VendorExts { get; set; }
    }
}

namespace JsonDataClass
{
    public class JsonIncomingPackingExt
    {
        public string PackingExts { get; set; }
    }
}

namespace JsonDataClass
{
    public class JsonIncomingPackingExt
    {
        public object PackingExts { get; set; }
    }
}

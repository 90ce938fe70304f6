namespace JsonDataClass
{
    public class JsonIncomingBinExt
    {
        public string BinExts { get; set; }
    }
}

namespace JsonDataClass
{
    public class JsonIncomingBinExt
    {
        public object BinExts { get; set; }
    }
}

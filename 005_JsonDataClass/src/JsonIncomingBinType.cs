namespace JsonDataClass
{
    public class JsonIncomingBinType
    {
        public object BinTypes { get; set; }
    }
}

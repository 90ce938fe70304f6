namespace JsonDataClass
{
    public class JsonIncomingBinType
    {
        public string BinTypes { get; set; }
    }
}

namespace JsonDataClass
{
    public class JsonIncomingBin
    {
        public string Bins { get; set; }
    }
}

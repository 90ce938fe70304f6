namespace JsonDataClass
{
    public class JsonIncomingBin
    {
        public object Bins { get; set; }
    }
}

namespace JsonDataClass
{
    public class JsonIncomingGrower
    {
        public object Growers { get; set; }
    }
}

namespace JsonDataClass
{
    public class JsonIncomingGrower
    {
        public string Growers { get; set; }
    }
}

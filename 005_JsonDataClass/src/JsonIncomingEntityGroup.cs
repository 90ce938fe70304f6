namespace JsonDataClass
{
    public class JsonIncomingEntityGroup
    {
        public string EntityGroup { get; set; }
    }
}

namespace JsonDataClass
{
    public class JsonIncomingEntity
    {
        public string Entity { get; set; }
    }
}

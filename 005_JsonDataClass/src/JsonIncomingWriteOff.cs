namespace JsonDataClass
{
    public class JsonIncomingWriteOff
    {
        public string WriteOffs { get; set; }
    }
}

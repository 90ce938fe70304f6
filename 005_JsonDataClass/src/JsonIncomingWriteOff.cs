namespace JsonDataClass
{
    public class JsonIncomingWriteOff
    {
        public object WriteOffs { get; set; }
    }
}

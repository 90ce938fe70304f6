namespace JsonDataClass
{
    public class JsonIncomingWriteOffExt
    {
        public object WriteOffExts { get; set; }
    }
}

namespace JsonDataClass
{
    public class JsonIncomingWriteOffExt
    {
        public string WriteOffExts { get; set; }
    }
}

namespace JsonDataClass
{
    public class JsonIncomingReceivingExt
    {
        public string ReceivingExts { get; set; }
    }
}

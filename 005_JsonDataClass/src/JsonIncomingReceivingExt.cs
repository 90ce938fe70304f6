namespace JsonDataClass
{
    public class JsonIncomingReceivingExt
    {
        public object ReceivingExts { get; set; }
    }
}

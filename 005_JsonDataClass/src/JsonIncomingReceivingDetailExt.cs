namespace JsonDataClass
{
    public class JsonIncomingReceivingDetailExt
    {
        public object ReceivingDetailExts { get; set; }
    }
}

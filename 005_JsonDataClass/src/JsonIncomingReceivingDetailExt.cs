namespace JsonDataClass
{
    public class JsonIncomingReceivingDetailExt
    {
        public string ReceivingDetailExts { get; set; }
    }
}

namespace JsonDataClass
{
    public class JsonIncomingTransferType
    {
        public long TransferType { get; set; }
    }
}

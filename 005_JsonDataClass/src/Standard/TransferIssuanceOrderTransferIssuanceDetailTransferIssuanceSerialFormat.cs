namespace JsonDataClass.Standard
{
    public class TransferIssuanceOrderTransferIssuanceDetailTransferIssuanceSerialFormat
    {
        public string Serials { get; set; }
    }
}

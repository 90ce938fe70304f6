using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class TransferIssuanceOrderTransferIssuanceDetailFormat
    {
        public string PickingRefNo { get; set; }
        public List<TransferIssuanceOrderTransferIssuanceDetailTransferIssuanceSerialFormat> TransferIssuanceSerials { get; set; }
    }
}

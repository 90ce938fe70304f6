using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    /// <summary>
    /// Wraps a list of TransferIssuanceOrderFormat entries, null until assigned.
    /// </summary>
    public class JsonTransferIssuance
    {
        public List<TransferIssuanceOrderFormat> TransferIssuanceOrders { get; set; }
    }
}

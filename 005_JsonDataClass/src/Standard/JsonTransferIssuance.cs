using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class JsonTransferIssuance
    {
        public List<string> TransferIssuanceOrders { get; set; }
    }
}

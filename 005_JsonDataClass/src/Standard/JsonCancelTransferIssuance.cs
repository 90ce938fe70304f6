using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class JsonCancelTransferIssuance
    {
        public List<string> CancelTransferIssuance { get; set; }
    }
}

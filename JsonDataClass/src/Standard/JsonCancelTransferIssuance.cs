/*
 * Wraps a list of CancelTransferIssuanceFormat entries, null until assigned.
 */
using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class JsonCancelTransferIssuance
    {
        public List<CancelTransferIssuanceFormat> CancelTransferIssuance { get; set; }
    }
}

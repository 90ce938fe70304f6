/*
 * Wraps a list of CancelIssuanceFormat entries, null until assigned.
 */
using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class JsonCancelIssuance
    {
        public List<CancelIssuanceFormat> CancelIssuance { get; set; }
    }
}

/*
 * Wraps a list of DisposalReasonFormat entries, null until assigned.
 */
using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class JsonDisposalReason
    {
        public List<DisposalReasonFormat> DisposalReasons { get; set; }
    }
}

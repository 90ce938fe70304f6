/*
 * Pairs a Success flag and Message with a DisposalReasonViewFormat list that starts empty rather
 * than null.
 */
using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class JsonDisposalReasonListing
    {
        public List<DisposalReasonViewFormat> DisposalReasonListing { get; set; } = new List<DisposalReasonViewFormat>();
        public string Message { get; set; }
        public bool Success { get; set; }
    }
}

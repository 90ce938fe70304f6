/*
 * Pairs a Success flag and Message with Orders, a DisposalViewFormat list that starts empty.
 */
using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class JsonDisposalListing
    {
        public string Message { get; set; }
        public List<DisposalViewFormat> Orders { get; set; } = new List<DisposalViewFormat>();
        public bool Success { get; set; }
    }
}

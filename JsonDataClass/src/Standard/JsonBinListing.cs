/*
 * Pairs a Success flag and Message with a BinViewFormat list that starts empty, not null.
 */
using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class JsonBinListing
    {
        public List<BinViewFormat> BinListing { get; set; } = new List<BinViewFormat>();
        public string Message { get; set; }
        public bool Success { get; set; }
    }
}

/*
 * Pairs a Success flag and Message with Summaries, an InventorySummaryViewFormat list that starts
 * empty, not null.
 */
using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class JsonInventorySummaryListing
    {
        public string Message { get; set; }
        public bool Success { get; set; }
        public List<InventorySummaryViewFormat> Summaries { get; set; } = new List<InventorySummaryViewFormat>();
    }
}

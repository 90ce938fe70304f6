/*
 * Per-item aging summary: item id, code, description and TotalQty, plus a list of AgingPeriod
 * buckets, each with a name and a quantity.
 */
using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class AgingItemSummaryDetail
    {
        public List<AgingPeriod> AgingPeriod { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public int ItemMasterId { get; set; }
        public decimal TotalQty { get; set; }
    }
}

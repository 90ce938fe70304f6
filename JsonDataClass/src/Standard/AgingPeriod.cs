/*
 * Named bucket with a decimal Qty; AgingItemSummaryDetail.AgingPeriod lists these.
 */
namespace JsonDataClass.Standard
{
    public class AgingPeriod
    {
        public string Name { get; set; }
        public decimal Qty { get; set; }
    }
}

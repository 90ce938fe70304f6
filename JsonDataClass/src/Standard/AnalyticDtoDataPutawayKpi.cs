/*
 * Nullable counts of completed, overdue and pending putaway orders.
 */
namespace JsonDataClass.Standard
{
    public class AnalyticDtoDataPutawayKpi
    {
        public long? CompletedOrdersQty { get; set; }
        public long? OverdueOrdersQty { get; set; }
        public long? PendingOrdersQty { get; set; }
    }
}

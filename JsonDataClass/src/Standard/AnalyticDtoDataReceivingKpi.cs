/*
 * Nullable counts of completed, overdue and pending receiving orders.
 */
namespace JsonDataClass.Standard
{
    public class AnalyticDtoDataReceivingKpi
    {
        public long? CompletedOrdersQty { get; set; }
        public long? OverdueOrdersQty { get; set; }
        public long? PendingOrdersQty { get; set; }
    }
}

/*
 * Nullable counts of completed, overdue and pending picking orders.
 */
namespace JsonDataClass.Standard
{
    public class AnalyticDtoDataPickingKpi
    {
        public long? CompletedOrdersQty { get; set; }
        public long? OverdueOrdersQty { get; set; }
        public long? PendingOrdersQty { get; set; }
    }
}

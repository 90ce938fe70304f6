/*
 * Nullable counts of completed, overdue and pending issuance orders.
 */
namespace JsonDataClass.Standard
{
    public class AnalyticDtoDataIssuanceKpi
    {
        public long? CompletedOrdersQty { get; set; }
        public long? OverdueOrdersQty { get; set; }
        public long? PendingOrdersQty { get; set; }
    }
}

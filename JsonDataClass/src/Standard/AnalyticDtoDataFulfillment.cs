/*
 * Nullable totals of fulfilled orders and of all orders.
 */
namespace JsonDataClass.Standard
{
    public class AnalyticDtoDataFulfillment
    {
        public long? TotalFulfilledOrder { get; set; }
        public long? TotalOrder { get; set; }
    }
}

/*
 * Nullable count of fulfilled orders and their total fulfillment days.
 */
namespace JsonDataClass.Standard
{
    public class AnalyticDtoDataOrderCycleTime
    {
        public long? TotalFulfilledOrder { get; set; }
        public long? TotalFulfillmentDays { get; set; }
    }
}

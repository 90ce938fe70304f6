/*
 * Non-nullable integer counterpart of the two totals in AnalyticDtoDataFulfillment.
 */
namespace JsonDataClass.Standard
{
    public class FulfillmentDetail
    {
        public int TotalFulfilledOrder { get; set; }
        public int TotalOrder { get; set; }
    }
}

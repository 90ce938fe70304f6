namespace JsonDataClass.Standard
{
    /// <summary>
    /// Holds a whole-number count of fulfilled orders and their total fulfillment days as a
    /// decimal.
    /// </summary>
    public class OrderCycleTimeDetail
    {
        public int TotalFulfilledOrder { get; set; }
        public decimal TotalFulfillmentDays { get; set; }
    }
}

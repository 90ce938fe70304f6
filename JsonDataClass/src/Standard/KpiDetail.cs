/*
 * Counts completed, overdue and pending orders as whole numbers, each zero by default.
 */
namespace JsonDataClass.Standard
{
    public class KpiDetail
    {
        public int CompletedOrdersQty { get; set; }
        public int OverdueOrdersQty { get; set; }
        public int PendingOrdersQty { get; set; }
    }
}

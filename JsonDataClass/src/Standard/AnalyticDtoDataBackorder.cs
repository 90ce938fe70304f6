/*
 * Nullable totals of backorders and orders, which stay null when not supplied.
 */
namespace JsonDataClass.Standard
{
    public class AnalyticDtoDataBackorder
    {
        public long? TotalBackorder { get; set; }
        public long? TotalOrder { get; set; }
    }
}

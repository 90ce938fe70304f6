/*
 * Non-nullable integer counterpart of the two totals in AnalyticDtoDataBackorder.
 */
namespace JsonDataClass.Standard
{
    public class BackorderDetail
    {
        public int TotalBackorder { get; set; }
        public int TotalOrder { get; set; }
    }
}

/*
 * One analytic record for a WarehouseId and a Year, Month and Day, identified by Id, Code and
 * Type, with its payload typed JsonAnalytic.
 */
namespace JsonDataClass.Standard
{
    public class AnalyticDto
    {
        public string Code { get; set; }
        public JsonAnalytic Data { get; set; }
        public int Day { get; set; }
        public long Id { get; set; }
        public int Month { get; set; }
        public string Type { get; set; }
        public int WarehouseId { get; set; }
        public int Year { get; set; }
    }
}

/*
 * Holds an analytics row for a warehouse: a type, Id and code, a date split into Year, Month and
 * Day ints, a string Data payload and a last update time.
 */
namespace Cyrivel.Data.Model
{
    public class a_analytic
    {
        public int WarehouseId { get; set; }
        public string Type { get; set; }
        public long Id { get; set; }
        public int Year { get; set; }
        public int Month { get; set; }
        public int Day { get; set; }
        public string Code { get; set; }
        public string Data { get; set; }
        public System.DateTime LastUpdateDate { get; set; }
    }
}

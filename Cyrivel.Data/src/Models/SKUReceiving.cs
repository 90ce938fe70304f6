/*
 * One row of received quantity for an item, numbered by No and placed by integer Day and Month.
 */
namespace Cyrivel.Data.Models
{
    public class SKUReceiving
    {
        public int No { get; set; }
        public int ItemMasterId { get; set; }
        public string SKU { get; set; }
        public string Description { get; set; }
        public decimal Qty { get; set; }
        public int Day { get; set; }
        public int Month { get; set; }

    }
}

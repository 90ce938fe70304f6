/*
 * One sales record: outlet code, item master code and decimal quantity.
 */
namespace Cyrivel.Data.Models
{
    public class OutletSales
    {
        public string OutletCode { get; set; }
        public string ItemMasterCode { get; set; }
        public decimal Qty { get; set; }

    }
}

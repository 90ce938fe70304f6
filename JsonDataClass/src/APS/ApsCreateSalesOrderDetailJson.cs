/*
 * One line of a new APS sales order, giving item code, whole-number quantity, unit price and unit
 * of measure.
 */
namespace JsonDataClass.APS
{
    public class ApsCreateSalesOrderDetailJson
    {
        public string ItemCode { get; set; }
        public int Qty { get; set; }
        public decimal UnitPrice { get; set; }
        public string UOM { get; set; }
    }
}

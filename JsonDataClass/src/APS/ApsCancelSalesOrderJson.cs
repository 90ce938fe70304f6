/*
 * Request to cancel a sales order, identified by its reference number and route id.
 */
namespace JsonDataClass.APS
{
    public class ApsCancelSalesOrderJson
    {
        public string RefNo { get; set; }
        public string RouteId { get; set; }
    }
}

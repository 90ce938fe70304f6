/*
 * Header of a new APS sales order carrying customer, delivery, route, salesman, transporter and
 * warehouse fields, with its lines held in Details.
 */
using System.Collections.Generic;

namespace JsonDataClass.APS
{
    public class ApsCreateSalesOrderJson
    {
        public string CustomerCode { get; set; }
        public string CustomerName { get; set; }
        public string DeliveryAddress { get; set; }
        /// <summary>
        /// Details has no initializer, so it stays null until a list is assigned.
        /// </summary>
        public List<ApsCreateSalesOrderDetailJson> Details { get; set; }
        /// <summary>
        /// DocDate and ExpDeliveryDate are strings rather than DateTime, so no format is enforced
        /// here.
        /// </summary>
        public string DocDate { get; set; }
        public string DocType { get; set; }
        public string ExpDeliveryDate { get; set; }
        public bool MultipleDo { get; set; }
        public string PORefNo { get; set; }
        public string RefNo { get; set; }
        public string RouteId { get; set; }
        public string SalesmanCode { get; set; }
        public string TransporterName { get; set; }
        public string WarehouseCode { get; set; }
    }
}

/*
 * One sales order; unlike most containers here, DocumentHeader has no initializer and stays null
 * until assigned.
 */
using System.Collections.Generic;

namespace JsonDataClass.Ocean
{
    public class JsonOceanGetCustomerSalesOrdersSalesOrderBody
    {
        public List<AcCusSalesOrderD> DocumentDetails { get; set; }
        public JsonOceanGetCustomerSalesOrdersSalesOrderDocumentHeaderBody DocumentHeader { get; set; }
    }
}

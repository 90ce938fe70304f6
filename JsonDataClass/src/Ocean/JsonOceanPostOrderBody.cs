/*
 * Same two members with the same types as JsonOceanGetCustomerSalesOrdersSalesOrderBody; both stay
 * null until assigned.
 */
using System.Collections.Generic;

namespace JsonDataClass.Ocean
{
    public class JsonOceanPostOrderBody
    {
        public List<AcCusSalesOrderD> DocumentDetails { get; set; }
        public JsonOceanGetCustomerSalesOrdersSalesOrderDocumentHeaderBody DocumentHeader { get; set; }
    }
}

/*
 * Wraps a SalesOrders list, each entry pairing a header with lines.
 */
using System.Collections.Generic;

namespace JsonDataClass.Ocean
{
    public class JsonOceanGetCustomerSalesOrdersBody
    {
        public List<JsonOceanGetCustomerSalesOrdersSalesOrderBody> SalesOrders { get; set; }
    }
}

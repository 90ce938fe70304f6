using System.Collections.Generic;

namespace JsonDataClass.Ocean
{
    public class JsonOceanGetCustomerSalesOrdersSalesOrderBody
    {
        public List<string> DocumentDetails { get; set; }
        public JsonOceanGetCustomerSalesOrdersSalesOrderDocumentHeaderBody DocumentHeader { get; set; }
    }
}

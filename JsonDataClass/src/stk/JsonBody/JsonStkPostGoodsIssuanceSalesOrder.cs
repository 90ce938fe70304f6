/*
 * Sales order of a goods issuance, with a long Id, DateTime kept as a string and SalesOrderItem
 * lines.
 */
using System.Collections.Generic;

namespace JsonDataClass.stk.JsonBody
{
    public class JsonStkPostGoodsIssuanceSalesOrder
    {
        public string DateTime { get; set; }
        public long Id { get; set; }
        public string Outlet { get; set; }
        public List<SalesOrderItem> SalesOrderItems { get; set; }
    }
}

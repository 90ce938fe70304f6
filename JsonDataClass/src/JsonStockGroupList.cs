/*
 * Wraps the StockGroupList list of stock groups, which is null until assigned.
 */
using System.Collections.Generic;

namespace JsonDataClass
{
    public class JsonStockGroupList
    {
        public List<JsonStockGroupListStockGroup> StockGroupList { get; set; }
    }
}

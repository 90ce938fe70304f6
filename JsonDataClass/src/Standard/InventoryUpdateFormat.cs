/*
 * A list of serial strings within a single WarehouseCode.
 */
using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class InventoryUpdateFormat
    {
        public List<string> Serials { get; set; }
        public string WarehouseCode { get; set; }
    }
}

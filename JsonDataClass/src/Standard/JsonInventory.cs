/*
 * Wraps a list of InventoryUpdateFormat entries, null until assigned.
 */
using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class JsonInventory
    {
        public List<InventoryUpdateFormat> Updates { get; set; }
    }
}

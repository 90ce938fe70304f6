using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    /// <summary>
    /// Wraps a list of WarehouseFormat entries, null until assigned.
    /// </summary>
    public class JsonWarehouse
    {
        public List<WarehouseFormat> Warehouses { get; set; }
    }
}

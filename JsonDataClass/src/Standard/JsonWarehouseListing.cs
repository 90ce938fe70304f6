using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    /// <summary>
    /// Pairs a Success flag and Message with a WarehouseViewFormat list that starts empty rather
    /// than null.
    /// </summary>
    public class JsonWarehouseListing
    {
        public string Message { get; set; }
        public bool Success { get; set; }
        public List<WarehouseViewFormat> WarehouseListing { get; set; } = new List<WarehouseViewFormat>();
    }
}

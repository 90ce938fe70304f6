using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the unit price rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncUnitPrice
    {
        public JsonSyncUnitPrice()
        {
            UnitPrices = new List<j_unit_price>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_unit_price> UnitPrices { get; set; }
    }
}

using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the unit cost rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncUnitCost
    {
        public JsonSyncUnitCost()
        {
            UnitCosts = new List<j_unit_cost>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_unit_cost> UnitCosts { get; set; }
    }
}

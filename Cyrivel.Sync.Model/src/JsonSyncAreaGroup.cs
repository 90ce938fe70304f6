using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the area group rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncAreaGroup
    {
        public JsonSyncAreaGroup()
        {
            AreaGroups = new List<j_area_group>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_area_group> AreaGroups { get; set; }
    }
}

using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the container detail rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncContainerDetail
    {
        public JsonSyncContainerDetail()
        {
            ContainerDetails = new List<j_container_detail>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_container_detail> ContainerDetails { get; set; }
    }
}

using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the container rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncContainer
    {
        public JsonSyncContainer()
        {
            Containers = new List<j_container>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_container> Containers { get; set; }
    }
}

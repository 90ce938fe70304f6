using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the user rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncUser
    {
        public JsonSyncUser()
        {
            Users = new List<j_user>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_user> Users { get; set; }
    }
}

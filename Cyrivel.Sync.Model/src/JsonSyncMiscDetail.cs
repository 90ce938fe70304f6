using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the misc detail rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncMiscDetail
    {
        public JsonSyncMiscDetail()
        {
            MiscDetails = new List<j_misc_detail>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_misc_detail> MiscDetails { get; set; }
    }
}

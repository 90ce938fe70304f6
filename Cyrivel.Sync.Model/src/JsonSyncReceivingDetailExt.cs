using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the receiving detail ext rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncReceivingDetailExt
    {
        public JsonSyncReceivingDetailExt()
        {
            ReceivingDetailExts = new List<j_receiving_detail_ext>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_receiving_detail_ext> ReceivingDetailExts { get; set; }
    }
}

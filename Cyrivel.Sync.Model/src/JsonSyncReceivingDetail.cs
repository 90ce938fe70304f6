using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the receiving detail rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncReceivingDetail
    {
        public JsonSyncReceivingDetail()
        {
            ReceivingDetails = new List<j_receiving_detail>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_receiving_detail> ReceivingDetails { get; set; }
    }
}

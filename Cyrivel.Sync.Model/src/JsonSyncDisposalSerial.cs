using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the disposal serial rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncDisposalSerial
    {
        public JsonSyncDisposalSerial()
        {
            DisposalSerials = new List<j_disposal_serial>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_disposal_serial> DisposalSerials { get; set; }
    }
}

using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the receiving serial rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncReceivingSerial
    {
        public JsonSyncReceivingSerial()
        {
            ReceivingSerials = new List<j_receiving_serial>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_receiving_serial> ReceivingSerials { get; set; }
    }
}

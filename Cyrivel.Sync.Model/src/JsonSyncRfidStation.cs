using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the rfid station rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncRfidStation
    {
        public JsonSyncRfidStation()
        {
            RfidStations = new List<j_rfid_station>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_rfid_station> RfidStations { get; set; }
    }
}

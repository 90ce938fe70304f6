/*
 * Envelope pairing a success flag and message with a j_zone_ext list that the constructor starts
 * empty.
 */
using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    public class JsonSyncZoneExt
    {
        public JsonSyncZoneExt()
        {
            ZoneExts = new List<j_zone_ext>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_zone_ext> ZoneExts { get; set; }
    }
}

/*
 * Envelope pairing a success flag and message with a j_zone list, which the constructor starts
 * empty.
 */
using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    public class JsonSyncZone
    {
        public JsonSyncZone()
        {
            Zones = new List<j_zone>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_zone> Zones { get; set; }
    }
}

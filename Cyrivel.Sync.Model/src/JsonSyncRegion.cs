/*
 * Envelope pairing a success flag and message with a j_region list that the constructor starts
 * empty.
 */
using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    public class JsonSyncRegion
    {
        public JsonSyncRegion()
        {
            Regions = new List<j_region>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_region> Regions { get; set; }
    }
}

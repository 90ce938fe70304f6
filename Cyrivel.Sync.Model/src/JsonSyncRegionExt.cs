/*
 * Envelope pairing a success flag and message with a j_region_ext list, which the constructor
 * starts empty, not null.
 */
using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    public class JsonSyncRegionExt
    {
        public JsonSyncRegionExt()
        {
            RegionExts = new List<j_region_ext>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_region_ext> RegionExts { get; set; }
    }
}

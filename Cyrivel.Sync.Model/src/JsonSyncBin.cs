/*
 * Envelope pairing a success flag and message with a j_bin list, which the constructor starts
 * empty.
 */
using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    public class JsonSyncBin
    {
        public JsonSyncBin()
        {
            Bins = new List<j_bin>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_bin> Bins { get; set; }
    }
}

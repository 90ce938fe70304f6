/*
 * Envelope pairing a success flag and message with a j_bin_ext list that the constructor starts
 * empty.
 */
using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    public class JsonSyncBinExt
    {
        public JsonSyncBinExt()
        {
            BinExts = new List<j_bin_ext>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_bin_ext> BinExts { get; set; }
    }
}

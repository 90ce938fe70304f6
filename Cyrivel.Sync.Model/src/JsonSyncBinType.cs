/*
 * Envelope pairing a success flag and message with a j_bin_type list that the constructor starts
 * empty.
 */
using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    public class JsonSyncBinType
    {
        public JsonSyncBinType()
        {
            BinTypes = new List<j_bin_type>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_bin_type> BinTypes { get; set; }
    }
}

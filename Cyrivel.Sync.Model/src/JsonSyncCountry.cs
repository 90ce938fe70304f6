/*
 * Envelope pairing a success flag and message with a j_country list that the constructor starts
 * empty.
 */
using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    public class JsonSyncCountry
    {
        public JsonSyncCountry()
        {
            Countries = new List<j_country>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_country> Countries { get; set; }
    }
}

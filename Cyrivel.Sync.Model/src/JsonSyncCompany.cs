/*
 * Envelope pairing a success flag and message with a j_company list that the constructor starts
 * empty.
 */
using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    public class JsonSyncCompany
    {
        public JsonSyncCompany()
        {
            Companies = new List<j_company>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_company> Companies { get; set; }
    }
}

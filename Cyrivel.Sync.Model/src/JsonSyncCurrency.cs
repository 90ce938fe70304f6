/*
 * Envelope pairing a success flag and message with a j_currency list that the constructor starts
 * empty.
 */
using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    public class JsonSyncCurrency
    {
        public JsonSyncCurrency()
        {
            Currencies = new List<j_currency>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_currency> Currencies { get; set; }
    }
}

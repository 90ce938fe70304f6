/*
 * Envelope pairing a success flag and message with a j_price_type list, which the constructor
 * starts empty, not null.
 */
using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    public class JsonSyncPriceType
    {
        public JsonSyncPriceType()
        {
            PriceTypes = new List<j_price_type>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_price_type> PriceTypes { get; set; }
    }
}

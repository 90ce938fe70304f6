/*
 * Envelope pairing a success flag and message with a j_custom_field list, which the constructor
 * starts empty, not null.
 */
using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    public class JsonSyncCustomField
    {
        public JsonSyncCustomField()
        {
            CustomFields = new List<j_custom_field>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_custom_field> CustomFields { get; set; }
    }
}

/*
 * Envelope pairing a success flag and message with a j_custom_field_detail list, which the
 * constructor starts empty rather than null.
 */
using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    public class JsonSyncCustomFieldDetail
    {
        public JsonSyncCustomFieldDetail()
        {
            CustomFieldDetails = new List<j_custom_field_detail>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_custom_field_detail> CustomFieldDetails { get; set; }
    }
}

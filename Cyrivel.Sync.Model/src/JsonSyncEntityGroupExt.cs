/*
 * Envelope pairing a success flag and message with a j_entity_group_ext list, which the
 * constructor starts empty rather than null.
 */
using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    public class JsonSyncEntityGroupExt
    {
        public JsonSyncEntityGroupExt()
        {
            EntityGroupExt = new List<j_entity_group_ext>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_entity_group_ext> EntityGroupExt { get; set; }
    }
}

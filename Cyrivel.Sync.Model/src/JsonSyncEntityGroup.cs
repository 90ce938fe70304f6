/*
 * Envelope pairing a success flag and message with a j_entity_group list, which the constructor
 * starts empty, not null.
 */
using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    public class JsonSyncEntityGroup
    {
        public JsonSyncEntityGroup()
        {
            EntityGroup = new List<j_entity_group>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_entity_group> EntityGroup { get; set; }
    }
}

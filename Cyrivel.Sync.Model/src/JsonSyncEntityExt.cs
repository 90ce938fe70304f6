/*
 * Envelope pairing a success flag and message with a j_entity_ext list that the constructor starts
 * empty.
 */
using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    public class JsonSyncEntityExt
    {
        public JsonSyncEntityExt()
        {
            EntityExt = new List<j_entity_ext>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_entity_ext> EntityExt { get; set; }
    }
}

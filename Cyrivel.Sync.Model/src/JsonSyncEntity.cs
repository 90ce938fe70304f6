/*
 * Envelope pairing a success flag and message with a j_entity list that the constructor starts
 * empty.
 */
using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    public class JsonSyncEntity
    {
        public JsonSyncEntity()
        {
            Entity = new List<j_entity>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_entity> Entity { get; set; }
    }
}

/*
 * Envelope pairing a success flag and message with a j_system_layout list, which the constructor
 * starts empty, not null.
 */
using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    public class JsonSyncSystemLayout
    {
        public JsonSyncSystemLayout()
        {
            SystemLayouts = new List<j_system_layout>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_system_layout> SystemLayouts { get; set; }
    }
}

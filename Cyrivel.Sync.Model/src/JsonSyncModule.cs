/*
 * Envelope pairing a success flag and message with a j_module list that the constructor starts
 * empty.
 */
using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    public class JsonSyncModule
    {
        public JsonSyncModule()
        {
            Modules = new List<j_module>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_module> Modules { get; set; }
    }
}

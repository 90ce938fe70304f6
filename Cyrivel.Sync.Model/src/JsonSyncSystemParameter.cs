/*
 * Envelope pairing a success flag and message with a j_system_parameter list, which the
 * constructor starts empty rather than null.
 */
using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    public class JsonSyncSystemParameter
    {
        public JsonSyncSystemParameter()
        {
            SystemParams = new List<j_system_parameter>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_system_parameter> SystemParams { get; set; }
    }
}

/*
 * Envelope pairing a success flag and message with a j_system_admin list, which the constructor
 * starts empty, not null.
 */
using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    public class JsonSyncSystemAdmin
    {
        public JsonSyncSystemAdmin()
        {
            SystemAdmins = new List<j_system_admin>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_system_admin> SystemAdmins { get; set; }
    }
}

/*
 * Envelope pairing a success flag and message with a j_user_group list, which the constructor
 * starts empty, not null.
 */
using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    public class JsonSyncUserGroup
    {
        public JsonSyncUserGroup()
        {
            UserGroups = new List<j_user_group>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_user_group> UserGroups { get; set; }
    }
}

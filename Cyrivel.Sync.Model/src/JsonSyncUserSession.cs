/*
 * Envelope pairing a success flag and message with a j_user_session list, which the constructor
 * starts empty, not null.
 */
using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    public class JsonSyncUserSession
    {
        public JsonSyncUserSession()
        {
            UserSessions = new List<j_user_session>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_user_session> UserSessions { get; set; }
    }
}

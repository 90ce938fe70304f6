/*
 * Envelope pairing a success flag and message with a j_user_action list, which the constructor
 * starts empty, not null.
 */
using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    public class JsonSyncUserAction
    {
        public JsonSyncUserAction()
        {
            UserActions = new List<j_user_action>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_user_action> UserActions { get; set; }
    }
}

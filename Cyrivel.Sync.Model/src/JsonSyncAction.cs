/*
 * Envelope pairing a success flag and message with a j_action list that the constructor starts
 * empty, not null.
 */
using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    public class JsonSyncAction
    {
        public JsonSyncAction()
        {
            Actions = new List<j_action>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_action> Actions { get; set; }
    }
}

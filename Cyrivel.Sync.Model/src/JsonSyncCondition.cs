/*
 * Envelope pairing a success flag and message with a j_condition list that the constructor starts
 * empty.
 */
using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    public class JsonSyncCondition
    {
        public JsonSyncCondition()
        {
            Conditions = new List<j_condition>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_condition> Conditions { get; set; }
    }
}

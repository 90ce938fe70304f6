/*
 * Carries a success flag and a message with a list of local pending data records.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingLocalPendingData
    {
        public JsonIncomingLocalPendingData()
        {
            // The list starts empty; the public setter can still swap it for another list or null.
            PendingData = new List<a_local_pending_data>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_local_pending_data> PendingData { get; set; }
    }
}

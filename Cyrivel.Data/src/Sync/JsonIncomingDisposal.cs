/*
 * Carries a success flag, a message and a list of disposal records.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingDisposal
    {
        public JsonIncomingDisposal()
        {
            // The list starts empty, so code can add to it immediately.
            Disposals = new List<a_disposal>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_disposal> Disposals { get; set; }
    }
}

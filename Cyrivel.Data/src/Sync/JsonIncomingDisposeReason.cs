/*
 * Wraps a success flag and a message around a list of dispose reason records.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingDisposeReason
    {
        public JsonIncomingDisposeReason()
        {
            // The list starts empty; the setter can replace it, including with null.
            DisposeReasons = new List<a_dispose_reason>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_dispose_reason> DisposeReasons { get; set; }
    }
}

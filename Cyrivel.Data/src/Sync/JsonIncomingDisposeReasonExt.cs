/*
 * Bundles a success flag and a message with a list of dispose reason ext records.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingDisposeReasonExt
    {
        public JsonIncomingDisposeReasonExt()
        {
            // Starting with an empty list lets callers add or loop over it without checking for
            // null.
            DisposeReasonExts = new List<a_dispose_reason_ext>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_dispose_reason_ext> DisposeReasonExts { get; set; }
    }
}

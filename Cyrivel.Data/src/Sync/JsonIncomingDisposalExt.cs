/*
 * Carries a success flag and a message with a list of disposal ext records.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingDisposalExt
    {
        public JsonIncomingDisposalExt()
        {
            // Starts as an empty list; the public setter can still replace it, even with null.
            DisposalExts = new List<a_disposal_ext>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_disposal_ext> DisposalExts { get; set; }
    }
}

/*
 * Groups a success flag and a message with a list of disposal serial records.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingDisposalSerial
    {
        public JsonIncomingDisposalSerial()
        {
            // A new instance holds an empty list rather than null, so callers can append at once.
            DisposalSerials = new List<a_disposal_serial>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_disposal_serial> DisposalSerials { get; set; }
    }
}

/*
 * Carries a success flag, a message and a list of invalid scan records.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingInvalidScan
    {
        public JsonIncomingInvalidScan()
        {
            // The list starts empty rather than null, so code can add to it at once.
            InvalidScans = new List<a_invalid_scan>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_invalid_scan> InvalidScans { get; set; }
    }
}

/*
 * Pairs a success flag and a message with a list of discrepancy serial records.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingDiscrepancySerial
    {
        public JsonIncomingDiscrepancySerial()
        {
            // The list starts empty, not null, so a new instance can be iterated safely.
            DiscrepancySerials = new List<a_discrepancy_serial>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_discrepancy_serial> DiscrepancySerials { get; set; }
    }
}

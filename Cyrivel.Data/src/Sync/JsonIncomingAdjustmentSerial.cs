/*
 * Envelope for incoming a_adjustment_serial rows. Success and Message report the outcome, and
 * AdjustmentSerials starts as an empty list.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingAdjustmentSerial
    {
        public JsonIncomingAdjustmentSerial()
        {
            AdjustmentSerials = new List<a_adjustment_serial>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_adjustment_serial> AdjustmentSerials { get; set; }
    }
}

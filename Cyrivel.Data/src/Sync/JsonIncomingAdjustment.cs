/*
 * Envelope for incoming a_adjustment rows. Success and Message report the outcome, and the
 * constructor makes Adjustments an empty list.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingAdjustment
    {
        public JsonIncomingAdjustment()
        {
            Adjustments = new List<a_adjustment>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_adjustment> Adjustments { get; set; }
    }
}

/*
 * Envelope for incoming a_adjustment_type rows. Success and Message report the outcome, and
 * AdjustmentTypes starts as an empty list.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingAdjustmentType
    {
        public JsonIncomingAdjustmentType()
        {
            AdjustmentTypes = new List<a_adjustment_type>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_adjustment_type> AdjustmentTypes { get; set; }
    }
}

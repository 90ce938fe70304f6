/*
 * Envelope for incoming a_bin_summary rows. Success and Message report the outcome, and the
 * constructor makes BinSummaries an empty list.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingBinSummary
    {
        public JsonIncomingBinSummary()
        {
            BinSummaries = new List<a_bin_summary>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_bin_summary> BinSummaries { get; set; }
    }
}

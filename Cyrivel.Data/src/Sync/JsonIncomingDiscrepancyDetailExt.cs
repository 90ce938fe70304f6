/*
 * Bundles a success flag and a message with a list of discrepancy detail ext records.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingDiscrepancyDetailExt
    {
        public JsonIncomingDiscrepancyDetailExt()
        {
            // The list starts empty, so readers can loop over it without a null check.
            DiscrepancyDetailExts = new List<a_discrepancy_detail_ext>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_discrepancy_detail_ext> DiscrepancyDetailExts { get; set; }
    }
}

/*
 * Carries a Success flag, a Message and a ZoneSummaries list of a_zone_summary rows; the
 * constructor sets the list empty rather than leaving it null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingZoneSummary
    {
        public JsonIncomingZoneSummary()
        {
            ZoneSummaries = new List<a_zone_summary>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_zone_summary> ZoneSummaries { get; set; }
    }
}

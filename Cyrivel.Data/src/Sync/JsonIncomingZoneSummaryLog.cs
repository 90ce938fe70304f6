/*
 * Holds a Success flag, a Message and a list of a_zone_summary_log rows, which the constructor
 * creates empty so a new instance never starts with null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingZoneSummaryLog
    {
        public JsonIncomingZoneSummaryLog()
        {
            ZoneSummaryLogs = new List<a_zone_summary_log>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_zone_summary_log> ZoneSummaryLogs { get; set; }
    }
}

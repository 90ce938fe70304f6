/*
 * Holds a Success flag, a Message string and a list of a_bin_summary_log records. The constructor
 * starts the list empty, not null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingBinSummaryLog
    {
        public JsonIncomingBinSummaryLog()
        {
            BinSummaryLogs = new List<a_bin_summary_log>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_bin_summary_log> BinSummaryLogs { get; set; }
    }
}

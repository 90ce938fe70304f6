/*
 * Carries a success flag, a message and a list of system log records.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingSystemLog
    {
        public JsonIncomingSystemLog()
        {
            // The list starts empty; its setter can replace it, including with null.
            SystemLogs = new List<a_system_log>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_system_log> SystemLogs { get; set; }
    }
}

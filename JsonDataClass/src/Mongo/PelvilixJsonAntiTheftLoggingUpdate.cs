/*
 * Wraps a list of anti-theft log entries in Details.
 */
using System.Collections.Generic;

namespace JsonDataClass.Mongo
{
    public class PelvilixJsonAntiTheftLoggingUpdate
    {
        public List<AntiTheftLog> Details { get; set; }
    }
}

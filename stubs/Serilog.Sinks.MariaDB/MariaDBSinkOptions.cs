// Stand-in for the Serilog.Sinks.MariaDB package, written for this project: only what the project's code calls.
using System.Collections.Generic;

namespace Serilog.Sinks.MariaDB
{
    /// <summary>How the MariaDB sink writes events.</summary>
    public class MariaDBSinkOptions
    {
        /// <summary>Event property name to column name: each such property is also written to its own column.</summary>
        public Dictionary<string, string> PropertiesToColumnsMapping { get; set; } = new Dictionary<string, string>();

        /// <summary>Timestamps are written in UTC when true, else in the machine's local time.</summary>
        public bool TimestampInUtc { get; set; } = true;
    }
}

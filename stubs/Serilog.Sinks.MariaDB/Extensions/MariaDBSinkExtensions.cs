// Stand-in for the Serilog.Sinks.MariaDB package, written for this project: only what the project's code calls.
using System;
using Serilog.Configuration;
using Serilog.Core;

namespace Serilog.Sinks.MariaDB.Extensions
{
    public static class MariaDBSinkExtensions
    {
        /// <summary>
        /// Writes events to a MariaDB / MySQL table in batches of at most batchPostingLimit events, with up
        /// to queueSizeLimit events waiting (more are dropped); autoCreateTable creates the table when missing;
        /// useBulkInsert writes each batch in one statement.
        /// </summary>
        public static LoggerConfiguration MariaDB(
            this LoggerSinkConfiguration loggerConfiguration,
            string connectionString,
            int batchPostingLimit = 50,
            int queueSizeLimit = 10000,
            MariaDBSinkOptions options = null,
            string tableName = "Logs",
            bool autoCreateTable = false,
            bool useBulkInsert = true)
        {
            if (loggerConfiguration == null) throw new ArgumentNullException(nameof(loggerConfiguration));
            if (string.IsNullOrEmpty(connectionString)) throw new ArgumentNullException(nameof(connectionString));
            var sink = new MariaDBSink(connectionString, tableName, options, autoCreateTable, useBulkInsert);
            return loggerConfiguration.Sink(sink, new BatchingOptions
            {
                BatchSizeLimit = batchPostingLimit,
                QueueLimit = queueSizeLimit,
                BufferingTimeLimit = TimeSpan.FromSeconds(2)
            });
        }
    }
}

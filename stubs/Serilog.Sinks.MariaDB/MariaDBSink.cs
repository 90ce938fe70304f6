// Stand-in for the Serilog.Sinks.MariaDB package, written for this project: only what the project's code calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting.Json;

namespace Serilog.Sinks.MariaDB
{
    /// <summary>
    /// Writes batches of log events into one table: Id (generated), Timestamp, Level, Message (rendered),
    /// Exception, Properties (JSON of all the event's properties), and one column per mapped property.
    /// </summary>
    public class MariaDBSink : IBatchedLogEventSink
    {
        private readonly string _connectionString;
        private readonly string _tableName;
        private readonly bool _autoCreateTable;
        private readonly bool _useBulkInsert;
        private readonly MariaDBSinkOptions _options;
        private readonly List<KeyValuePair<string, string>> _mapped;
        private bool _tableReady;

        public MariaDBSink(string connectionString, string tableName, MariaDBSinkOptions options, bool autoCreateTable, bool useBulkInsert)
        {
            _connectionString = connectionString;
            _tableName = tableName;
            _options = options ?? new MariaDBSinkOptions();
            _autoCreateTable = autoCreateTable;
            _useBulkInsert = useBulkInsert;
            _mapped = (_options.PropertiesToColumnsMapping ?? new Dictionary<string, string>()).ToList();
        }

        public async Task EmitBatchAsync(IReadOnlyCollection<LogEvent> batch)
        {
            if (batch.Count == 0) return;
            using (var conn = new MySqlConnection(_connectionString))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                if (_autoCreateTable && !_tableReady)
                {
                    await CreateTableAsync(conn).ConfigureAwait(false);
                    _tableReady = true;
                }
                if (_useBulkInsert)
                {
                    await InsertAsync(conn, batch.ToList()).ConfigureAwait(false);
                }
                else
                {
                    foreach (var e in batch) await InsertAsync(conn, new List<LogEvent> { e }).ConfigureAwait(false);
                }
            }
        }

        public Task OnEmptyBatchAsync()
        {
            return Task.CompletedTask;
        }

        private async Task CreateTableAsync(MySqlConnection conn)
        {
            var sql = new StringBuilder();
            sql.Append("CREATE TABLE IF NOT EXISTS ").Append(Quote(_tableName)).Append(" (");
            sql.Append("`Id` BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY, `Timestamp` DATETIME(6) NULL, `Level` VARCHAR(15) NULL, ");
            sql.Append("`Message` LONGTEXT NULL, `Exception` LONGTEXT NULL, `Properties` LONGTEXT NULL");
            foreach (var column in _mapped.Select(m => m.Value).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                sql.Append(", ").Append(Quote(column)).Append(" TEXT NULL");
            }
            sql.Append(")");
            using (var cmd = new MySqlCommand(sql.ToString(), conn))
            {
                await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
        }

        private async Task InsertAsync(MySqlConnection conn, List<LogEvent> events)
        {
            var columns = new List<string> { "Timestamp", "Level", "Message", "Exception", "Properties" };
            columns.AddRange(_mapped.Select(m => m.Value));
            var sql = new StringBuilder();
            sql.Append("INSERT INTO ").Append(Quote(_tableName)).Append(" (").Append(string.Join(", ", columns.Select(Quote))).Append(") VALUES ");
            using (var cmd = new MySqlCommand())
            {
                cmd.Connection = conn;
                for (var r = 0; r < events.Count; r++)
                {
                    var e = events[r];
                    var values = new List<object>
                    {
                        _options.TimestampInUtc ? e.Timestamp.UtcDateTime : e.Timestamp.LocalDateTime,
                        e.Level.ToString(),
                        e.RenderMessage(),
                        e.Exception?.ToString(),
                        PropertiesJson(e)
                    };
                    foreach (var m in _mapped)
                    {
                        values.Add(e.Properties.TryGetValue(m.Key, out var value) ? AsText(value) : null);
                    }
                    if (r > 0) sql.Append(", ");
                    sql.Append("(");
                    for (var c = 0; c < values.Count; c++)
                    {
                        var name = "@p" + r + "_" + c;
                        if (c > 0) sql.Append(", ");
                        sql.Append(name);
                        cmd.Parameters.AddWithValue(name, values[c] ?? DBNull.Value);
                    }
                    sql.Append(")");
                }
                cmd.CommandText = sql.ToString();
                await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
        }

        private static string PropertiesJson(LogEvent e)
        {
            var formatter = new JsonValueFormatter(typeTagName: null);
            using (var w = new StringWriter())
            {
                w.Write("{");
                var first = true;
                foreach (var p in e.Properties)
                {
                    if (!first) w.Write(",");
                    first = false;
                    JsonValueFormatter.WriteQuotedJsonString(p.Key, w);
                    w.Write(":");
                    formatter.Format(p.Value, w);
                }
                w.Write("}");
                return w.ToString();
            }
        }

        /// <summary>A property as column text: a string as it is, anything else as Serilog renders it.</summary>
        private static string AsText(LogEventPropertyValue value)
        {
            if (value is ScalarValue scalar)
            {
                return scalar.Value?.ToString();
            }
            return value.ToString();
        }

        private static string Quote(string name)
        {
            return "`" + name.Replace("`", "``") + "`";
        }
    }
}

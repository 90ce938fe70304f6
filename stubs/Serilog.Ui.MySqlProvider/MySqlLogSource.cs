// Stand-in for the Serilog.Ui.MySqlProvider package, written for this project: reads the log table.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using Serilog.Ui.Web;

namespace Serilog.Ui.MySqlProvider
{
    /// <summary>Reads pages of a log table, newest (highest Id) first, with the paging and level as parameters.</summary>
    public class MySqlLogSource : ILogSource
    {
        private readonly string _connectionString;
        private readonly string _tableName;

        public MySqlLogSource(string connectionString, string tableName)
        {
            _connectionString = connectionString;
            _tableName = tableName;
        }

        public async Task<LogPage> FetchAsync(int page, int count, string level, CancellationToken cancellationToken)
        {
            var result = new LogPage();
            var table = "`" + _tableName.Replace("`", "``") + "`";
            var where = level == null ? "" : " WHERE `Level` = @level";
            using (var conn = new MySqlConnection(_connectionString))
            {
                await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
                using (var cmd = new MySqlCommand("SELECT COUNT(*) FROM " + table + where, conn))
                {
                    if (level != null) cmd.Parameters.AddWithValue("@level", level);
                    result.Total = Convert.ToInt64(await cmd.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false));
                }
                using (var cmd = new MySqlCommand("SELECT * FROM " + table + where + " ORDER BY `Id` DESC LIMIT @skip, @take", conn))
                {
                    if (level != null) cmd.Parameters.AddWithValue("@level", level);
                    cmd.Parameters.AddWithValue("@skip", (long)(page - 1) * count);
                    cmd.Parameters.AddWithValue("@take", count);
                    using (var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                    {
                        for (var i = 0; i < reader.FieldCount; i++) result.Columns.Add(reader.GetName(i));
                        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                        {
                            var row = new object[reader.FieldCount];
                            reader.GetValues(row);
                            for (var i = 0; i < row.Length; i++) if (row[i] is DBNull) row[i] = null;
                            result.Rows.Add(row);
                        }
                    }
                }
            }
            return result;
        }
    }
}

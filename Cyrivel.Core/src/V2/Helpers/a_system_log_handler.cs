using Cyrivel.Data.Model;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using Z.Dapper.Plus;

namespace Cyrivel.Core.V2.Helpers
{
    /// <summary>
    /// Writes system log rows (a_system_log) outside the caller's transaction, on a connection of
    /// its own, so a log is kept even when the caller's work is rolled back.
    /// </summary>
    public class a_system_log_handler
    {
        public async Task EnqueueAsync(a_system_log log)
        {
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                if (connection.State != ConnectionState.Open) await connection.OpenAsync().ConfigureAwait(false);
                connection.BulkInsert(new List<a_system_log> { log });
            }
        }
    }
}

// Stand-in for the MiniProfiler.Integrations package, written for this project: only what the project's code calls.
using System.Data.Common;
using MySql.Data.MySqlClient;

namespace MiniProfiler.Integrations.MySql
{
    /// <summary>Makes MySQL / MariaDB connections to one connection string.</summary>
    public class MySqlDbConnectionFactory : IDbConnectionFactory
    {
        private readonly string _connectionString;

        public MySqlDbConnectionFactory(string connectionString)
        {
            _connectionString = connectionString;
        }

        public DbConnection CreateConnection()
        {
            return new MySqlConnection(_connectionString);
        }
    }
}

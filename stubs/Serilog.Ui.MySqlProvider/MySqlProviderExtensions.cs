// Stand-in for the Serilog.Ui.MySqlProvider package, written for this project: only what the project's code calls.
using Serilog.Ui.Web;

namespace Serilog.Ui.MySqlProvider
{
    public static class MySqlProviderExtensions
    {
        /// <summary>The viewer reads the log table tableName through the MySQL / MariaDB connection string.</summary>
        public static SerilogUiOptionsBuilder UseMySqlServer(this SerilogUiOptionsBuilder builder, string connectionString, string tableName)
        {
            builder.RegisterSource(_ => new MySqlLogSource(connectionString, tableName));
            return builder;
        }
    }
}

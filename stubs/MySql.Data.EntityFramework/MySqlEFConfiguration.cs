// Stand-in for MySql.Data.EntityFramework: the EF6 code-based configuration that registers the
// MySQL/MariaDB provider (own code, written for this project; not the package's source).
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using MySql.Data.MySqlClient;

namespace MySql.Data.EntityFramework
{
    /// <summary>
    /// Registers the ADO.NET factory and the EF6 provider services under the invariant name
    /// "MySql.Data.MySqlClient", and resolves the manifest token without a round trip to the server.
    /// </summary>
    public class MySqlEFConfiguration : DbConfiguration
    {
        public MySqlEFConfiguration()
        {
            SetProviderFactory(MySqlProviderInvariantName.ProviderName, MySqlClientFactory.Instance);
            SetProviderServices(MySqlProviderInvariantName.ProviderName, MySqlProviderServices.Instance);
            SetDefaultConnectionFactory(new MySqlConnectionFactory());
            SetManifestTokenResolver(new MySqlManifestTokenResolver());
            SetProviderFactoryResolver(new MySqlProviderFactoryResolver());
        }
    }

    /// <summary>The invariant name the provider is registered under.</summary>
    public static class MySqlProviderInvariantName
    {
        public const string ProviderName = "MySql.Data.MySqlClient";
    }

    /// <summary>Gives the manifest token of any MySQL connection without opening it.</summary>
    public class MySqlManifestTokenResolver : IManifestTokenResolver
    {
        public string ResolveManifestToken(DbConnection connection)
        {
            return MySqlProviderServices.DefaultManifestToken;
        }
    }

    /// <summary>Maps a MySqlConnection to the MySQL client factory; others go to the ADO.NET lookup.</summary>
    public class MySqlProviderFactoryResolver : IDbProviderFactoryResolver
    {
        public DbProviderFactory ResolveProviderFactory(DbConnection connection)
        {
            if (connection is MySqlConnection)
                return MySqlClientFactory.Instance;
            return DbProviderFactories.GetFactory(connection);
        }
    }

    /// <summary>Creates MySqlConnections for code-first style contexts given a name or connection string.</summary>
    public class MySqlConnectionFactory : IDbConnectionFactory
    {
        public DbConnection CreateConnection(string nameOrConnectionString)
        {
            var connectionString = nameOrConnectionString;
            if (nameOrConnectionString != null && nameOrConnectionString.IndexOf('=') < 0)
                connectionString = "server=127.0.0.1;database=" + nameOrConnectionString;
            return new MySqlConnection(connectionString);
        }
    }
}

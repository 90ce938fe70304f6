using System.Configuration;
using System.Data.Entity.Core.EntityClient;

namespace Cyrivel.Data
{
    /// <summary>
    /// Settings of the data layer that are read once at start-up.
    /// </summary>
    public static class GlobalVariables
    {
        /// <summary>
        /// The plain MariaDB connection string for Dapper's MySqlConnection: the provider part
        /// of the entity connection string that EF6 uses.
        /// </summary>
        public static string ConnectionStrings { get; set; }

        /// <summary>
        /// Reads the named entity connection string from the configuration file and keeps
        /// its provider connection string.
        /// </summary>
        public static void Congfigure(string name)
        {
            ConnectionStringSettings settings = ConfigurationManager.ConnectionStrings[name];
            if (settings == null)
                throw new ConfigurationErrorsException("Connection string '" + name + "' is not in the configuration file.");

            EntityConnectionStringBuilder entityBuilder = new EntityConnectionStringBuilder(settings.ConnectionString);
            ConnectionStrings = entityBuilder.ProviderConnectionString;
        }
    }
}

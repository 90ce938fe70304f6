using Cyrivel.Data;
using MySql.Data.MySqlClient;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Issuance
    {
        /// <summary>
        /// Returns an unopened MySQL connection on the data layer's connection string.
        /// </summary>
        internal static MySqlConnection GetConnection()
        {
            return new MySqlConnection(GlobalVariables.ConnectionStrings);
        }
    }
}

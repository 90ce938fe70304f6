using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data;
using System.Linq;
using System.Reflection;
using Dapper;

namespace Cyrivel.Core.V2
{
    /// <summary>
    /// Keeps the rows of one table, read as T, in memory for a short time so that checks run in
    /// a loop do not read the table again for every item. The table is the one named by T's
    /// [Table] attribute (else T's name); the columns are T's public settable properties.
    /// </summary>
    public static class EntityCacheProvider<T>
    {
        /// <summary>How long a loaded list is served before the table is read again.</summary>
        private static readonly TimeSpan Lifetime = TimeSpan.FromSeconds(60);
        private static readonly object Sync = new object();
        private static List<T> _data;
        private static DateTime _loadedAt;

        /// <summary>
        /// The cached rows, read again through the connection (and transaction, when given)
        /// once the cached list is older than the lifetime.
        /// </summary>
        public static List<T> GetDataList(IDbConnection connection, IDbTransaction transaction)
        {
            lock (Sync)
            {
                if (_data == null || DateTime.Now - _loadedAt > Lifetime)
                {
                    _data = connection.Query<T>(SelectSql(), transaction: transaction).ToList();
                    _loadedAt = DateTime.Now;
                }
                return _data;
            }
        }

        private static string SelectSql()
        {
            Type type = typeof(T);
            TableAttribute table = type.GetCustomAttribute<TableAttribute>();
            IEnumerable<string> columns = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanWrite)
                .Select(p => $"`{p.Name}`");
            return $"SELECT {string.Join(", ", columns)} FROM `{(table != null ? table.Name : type.Name)}`";
        }
    }
}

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
    /// Keeps the rows of one table, read as T, for as long as the same connection asks, so that
    /// checks run in a loop do not read the table again for every item; a call on another
    /// connection reads it again. The table is the one named by T's [Table] attribute (else T's
    /// name); the columns are T's public settable properties.
    /// </summary>
    public static class EntityCacheProvider<T>
    {
        private static readonly object Sync = new object();
        private static List<T> _data;
        private static IDbConnection _loadedFor;

        /// <summary>
        /// The cached rows, read through the connection (and transaction, when given) unless they
        /// were last read through this same connection.
        /// </summary>
        public static List<T> GetDataList(IDbConnection connection, IDbTransaction transaction)
        {
            lock (Sync)
            {
                if (_data == null || !ReferenceEquals(_loadedFor, connection))
                {
                    _data = connection.Query<T>(SelectSql(), transaction: transaction).ToList();
                    _loadedFor = connection;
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

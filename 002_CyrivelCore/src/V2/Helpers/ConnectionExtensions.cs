using System;
using System.Collections.Generic;
using System.Data;

namespace Cyrivel.Core.V2.Helpers
{
    public static class ConnectionExtensions
    {
        /// <summary>Opens the connection unless it is already open.</summary>
        public static void EnsureOpen(this IDbConnection connection)
        {
            if (connection.State != ConnectionState.Open)
                connection.Open();
        }

        /// <summary>Runs the action on every element, in order.</summary>
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (T item in source)
                action(item);
        }
    }
}

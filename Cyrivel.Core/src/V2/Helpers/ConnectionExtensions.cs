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

    }

    public static class EnumerableExtensions
    {
        /// <summary>Runs the action on every element, in order.</summary>
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (T item in source)
                action(item);
        }

        /// <summary>Adds every element to the collection (an entity's navigation collection).</summary>
        public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            foreach (T item in items)
                collection.Add(item);
        }
    }
}

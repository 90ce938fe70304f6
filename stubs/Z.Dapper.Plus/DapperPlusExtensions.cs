// Stand-in for the Z.Dapper.Plus package, written for this project: only what the project's code calls.
using System;
using System.Collections.Generic;
using System.Data;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Z.Dapper.Plus
{
    /// <summary>
    /// The bulk actions on a connection or a transaction, with the process-wide mappings. A closed
    /// connection is opened for the action and closed after it.
    /// </summary>
    public static class DapperPlusExtensions
    {
        public static DapperPlusActionSet<T> BulkInsert<T>(this IDbConnection connection, T item, params Func<T, object>[] selectors)
        {
            return new DapperPlusContext(connection).BulkInsert(item, selectors);
        }

        [OverloadResolutionPriority(1)]
        public static DapperPlusActionSet<T> BulkInsert<T>(this IDbConnection connection, IEnumerable<T> items, params Func<T, object>[] selectors)
        {
            return new DapperPlusContext(connection).BulkInsert(items, selectors);
        }

        public static DapperPlusActionSet<T> BulkUpdate<T>(this IDbConnection connection, T item, params Func<T, object>[] selectors)
        {
            return new DapperPlusContext(connection).BulkUpdate(item, selectors);
        }

        [OverloadResolutionPriority(1)]
        public static DapperPlusActionSet<T> BulkUpdate<T>(this IDbConnection connection, IEnumerable<T> items, params Func<T, object>[] selectors)
        {
            return new DapperPlusContext(connection).BulkUpdate(items, selectors);
        }

        public static DapperPlusActionSet<T> BulkMerge<T>(this IDbConnection connection, T item, params Func<T, object>[] selectors)
        {
            return new DapperPlusContext(connection).BulkMerge(item, selectors);
        }

        [OverloadResolutionPriority(1)]
        public static DapperPlusActionSet<T> BulkMerge<T>(this IDbConnection connection, IEnumerable<T> items, params Func<T, object>[] selectors)
        {
            return new DapperPlusContext(connection).BulkMerge(items, selectors);
        }

        public static DapperPlusActionSet<T> BulkDelete<T>(this IDbConnection connection, T item, params Func<T, object>[] selectors)
        {
            return new DapperPlusContext(connection).BulkDelete(item, selectors);
        }

        [OverloadResolutionPriority(1)]
        public static DapperPlusActionSet<T> BulkDelete<T>(this IDbConnection connection, IEnumerable<T> items, params Func<T, object>[] selectors)
        {
            return new DapperPlusContext(connection).BulkDelete(items, selectors);
        }

        /// <summary>Runs the actions the callback makes, on the caller's thread, before the returned task.</summary>
        public static Task BulkActionAsync(this IDbConnection connection, Action<DapperPlusContext> action)
        {
            return new DapperPlusContext(connection).BulkActionAsync(action);
        }

        public static DapperPlusActionSet<T> BulkInsert<T>(this IDbTransaction transaction, T item, params Func<T, object>[] selectors)
        {
            return new DapperPlusContext(transaction.Connection, transaction).BulkInsert(item, selectors);
        }

        [OverloadResolutionPriority(1)]
        public static DapperPlusActionSet<T> BulkInsert<T>(this IDbTransaction transaction, IEnumerable<T> items, params Func<T, object>[] selectors)
        {
            return new DapperPlusContext(transaction.Connection, transaction).BulkInsert(items, selectors);
        }

        public static DapperPlusActionSet<T> BulkUpdate<T>(this IDbTransaction transaction, T item, params Func<T, object>[] selectors)
        {
            return new DapperPlusContext(transaction.Connection, transaction).BulkUpdate(item, selectors);
        }

        [OverloadResolutionPriority(1)]
        public static DapperPlusActionSet<T> BulkUpdate<T>(this IDbTransaction transaction, IEnumerable<T> items, params Func<T, object>[] selectors)
        {
            return new DapperPlusContext(transaction.Connection, transaction).BulkUpdate(items, selectors);
        }

        public static DapperPlusActionSet<T> BulkMerge<T>(this IDbTransaction transaction, T item, params Func<T, object>[] selectors)
        {
            return new DapperPlusContext(transaction.Connection, transaction).BulkMerge(item, selectors);
        }

        [OverloadResolutionPriority(1)]
        public static DapperPlusActionSet<T> BulkMerge<T>(this IDbTransaction transaction, IEnumerable<T> items, params Func<T, object>[] selectors)
        {
            return new DapperPlusContext(transaction.Connection, transaction).BulkMerge(items, selectors);
        }

        public static DapperPlusActionSet<T> BulkDelete<T>(this IDbTransaction transaction, T item, params Func<T, object>[] selectors)
        {
            return new DapperPlusContext(transaction.Connection, transaction).BulkDelete(item, selectors);
        }

        [OverloadResolutionPriority(1)]
        public static DapperPlusActionSet<T> BulkDelete<T>(this IDbTransaction transaction, IEnumerable<T> items, params Func<T, object>[] selectors)
        {
            return new DapperPlusContext(transaction.Connection, transaction).BulkDelete(items, selectors);
        }

        /// <summary>Runs the actions the callback makes, on the caller's thread, before the returned task.</summary>
        public static Task BulkActionAsync(this IDbTransaction transaction, Action<DapperPlusContext> action)
        {
            return new DapperPlusContext(transaction.Connection, transaction).BulkActionAsync(action);
        }
    }
}

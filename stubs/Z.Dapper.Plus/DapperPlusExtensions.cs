// Stand-in for the Z.Dapper.Plus package, written for this project: only what the project's code calls.
using System;
using System.Collections.Generic;
using System.Data;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Z.Dapper.Plus
{
    /// <summary>
    /// The bulk actions on a connection or a transaction, with the mappings of the newest context made
    /// on the connection, else the process-wide ones. A closed connection is opened for the action and
    /// closed after it.
    /// </summary>
    public static class DapperPlusExtensions
    {
        /// <summary>Inserts the one row and returns the identity the database gave it.</summary>
        public static TKey Insert<TKey>(this IDbConnection connection, object entity, IDbTransaction transaction = null)
        {
            var context = DapperPlusContext.For(connection, transaction);
            BulkEngine.Execute(context, DapperPlusActionKind.Insert, new List<object> { entity }, null);
            var id = BulkEngine.IdentityOf(context, entity);
            return (TKey)Convert.ChangeType(id, Nullable.GetUnderlyingType(typeof(TKey)) ?? typeof(TKey));
        }

        /// <summary>Inserts the row and the rows reached from it through its navigation properties, as DapperPlusContext.Insert.</summary>
        public static void GraphInsert<T>(this IDbConnection connection, T item, IDbTransaction transaction = null)
        {
            DapperPlusContext.For(connection, transaction).Insert(item);
        }

        /// <summary>The rows the query returns, each as a T.</summary>
        public static async Task<List<T>> GetListAsync<T>(this IDbConnection connection, string sql, object param = null, IDbTransaction transaction = null)
        {
            return new List<T>(await global::Dapper.SqlMapper.QueryAsync<T>(connection, sql, param, transaction));
        }

        /// <summary>Merges the row (or the rows of a list) and the rows reached from it, as DapperPlusContext.BulkSave.</summary>
        public static void BulkUpsert<T>(this IDbConnection connection, T item)
        {
            DapperPlusContext.For(connection, null).BulkSave(item);
        }

        public static DapperPlusActionSet<T> BulkInsert<T>(this IDbConnection connection, T item, params Func<T, object>[] selectors)
        {
            return DapperPlusContext.For(connection, null).BulkInsert(item, selectors);
        }

        [OverloadResolutionPriority(1)]
        public static DapperPlusActionSet<T> BulkInsert<T>(this IDbConnection connection, IEnumerable<T> items, params Func<T, object>[] selectors)
        {
            return DapperPlusContext.For(connection, null).BulkInsert(items, selectors);
        }

        public static DapperPlusActionSet<T> BulkUpdate<T>(this IDbConnection connection, T item, params Func<T, object>[] selectors)
        {
            return DapperPlusContext.For(connection, null).BulkUpdate(item, selectors);
        }

        [OverloadResolutionPriority(1)]
        public static DapperPlusActionSet<T> BulkUpdate<T>(this IDbConnection connection, IEnumerable<T> items, params Func<T, object>[] selectors)
        {
            return DapperPlusContext.For(connection, null).BulkUpdate(items, selectors);
        }

        public static DapperPlusActionSet<T> BulkMerge<T>(this IDbConnection connection, T item, params Func<T, object>[] selectors)
        {
            return DapperPlusContext.For(connection, null).BulkMerge(item, selectors);
        }

        [OverloadResolutionPriority(1)]
        public static DapperPlusActionSet<T> BulkMerge<T>(this IDbConnection connection, IEnumerable<T> items, params Func<T, object>[] selectors)
        {
            return DapperPlusContext.For(connection, null).BulkMerge(items, selectors);
        }

        public static DapperPlusActionSet<T> BulkInsert<T>(this IDbTransaction transaction, T item, params Func<T, object>[] selectors)
        {
            return DapperPlusContext.For(null, transaction).BulkInsert(item, selectors);
        }

        [OverloadResolutionPriority(1)]
        public static DapperPlusActionSet<T> BulkInsert<T>(this IDbTransaction transaction, IEnumerable<T> items, params Func<T, object>[] selectors)
        {
            return DapperPlusContext.For(null, transaction).BulkInsert(items, selectors);
        }

        public static DapperPlusActionSet<T> BulkUpdate<T>(this IDbTransaction transaction, T item, params Func<T, object>[] selectors)
        {
            return DapperPlusContext.For(null, transaction).BulkUpdate(item, selectors);
        }

        [OverloadResolutionPriority(1)]
        public static DapperPlusActionSet<T> BulkUpdate<T>(this IDbTransaction transaction, IEnumerable<T> items, params Func<T, object>[] selectors)
        {
            return DapperPlusContext.For(null, transaction).BulkUpdate(items, selectors);
        }

        public static DapperPlusActionSet<T> BulkMerge<T>(this IDbTransaction transaction, T item, params Func<T, object>[] selectors)
        {
            return DapperPlusContext.For(null, transaction).BulkMerge(item, selectors);
        }

        [OverloadResolutionPriority(1)]
        public static DapperPlusActionSet<T> BulkMerge<T>(this IDbTransaction transaction, IEnumerable<T> items, params Func<T, object>[] selectors)
        {
            return DapperPlusContext.For(null, transaction).BulkMerge(items, selectors);
        }

        /// <summary>Runs the actions the callback makes, on the caller's thread, before the returned task.</summary>
        public static Task BulkActionAsync(this IDbTransaction transaction, Action<DapperPlusContext> action)
        {
            return DapperPlusContext.For(null, transaction).BulkActionAsync(action);
        }
    }
}

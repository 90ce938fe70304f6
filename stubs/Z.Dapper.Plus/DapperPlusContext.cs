// Stand-in for the Z.Dapper.Plus package, written for this project: only what the project's code calls.
using System;
using System.Collections.Generic;
using System.Data;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Z.BulkOperations;

namespace Z.Dapper.Plus
{
    /// <summary>
    /// Bulk actions on one connection (and transaction), with mappings of its own that take the place of
    /// the process-wide ones for the classes it maps.
    /// </summary>
    public class DapperPlusContext : IDisposable
    {
        private readonly Dictionary<string, EntityMap> _mappings = new Dictionary<string, EntityMap>();

        private readonly bool _ownsConnection;
        private BulkOperation _options;

        public IDbConnection Connection { get; set; }
        public IDbTransaction Transaction { get; set; }

        /// <summary>A context on a new MySQL connection to the given connection string, closed when the context is disposed.</summary>
        public DapperPlusContext(string connectionString)
            : this(new MySql.Data.MySqlClient.MySqlConnection(connectionString), null)
        {
            _ownsConnection = true;
        }

        public DapperPlusContext(IDbConnection connection)
            : this(connection, null)
        {
        }

        public DapperPlusContext(IDbConnection connection, IDbTransaction transaction)
        {
            Connection = connection ?? transaction?.Connection;
            Transaction = transaction;
        }

        /// <summary>Options applied to every later action of this context.</summary>
        public DapperPlusContext UseBulkOptions(Action<BulkOperation> options)
        {
            _options = _options ?? new BulkOperation();
            options(_options);
            return this;
        }

        /// <summary>This context's options, with the call's laid over them.</summary>
        internal BulkSettings Settings(BulkSettings call)
        {
            var s = new BulkSettings();
            if (_options != null) ((IBulkOptions)_options).CopyTo(s);
            s.Apply(call);
            return s;
        }

        /// <summary>This context's mapping of T; every call for the same T returns the same mapping.</summary>
        public DapperPlusEntityMapper<T> Entity<T>()
        {
            return Entity<T>(null);
        }

        /// <summary>This context's mapping of T under a mapping name (null is the default mapping).</summary>
        public DapperPlusEntityMapper<T> Entity<T>(string mapperKey)
        {
            var key = DapperPlusManager.MapKey(typeof(T), mapperKey);
            lock (_mappings)
            {
                if (!_mappings.TryGetValue(key, out var map))
                {
                    map = new EntityMap(typeof(T));
                    _mappings[key] = map;
                }
                return new DapperPlusEntityMapper<T>(map);
            }
        }

        /// <summary>The mapping of a class: this context's, else the process-wide one, else none.</summary>
        internal EntityMap FindMap(Type type)
        {
            var key = DapperPlusManager.MapKey(type, null);
            lock (_mappings)
            {
                if (_mappings.TryGetValue(key, out var map)) return map;
            }
            return DapperPlusManager.Mappings.TryGetValue(key, out var global) ? global : null;
        }

        public DapperPlusActionSet<T> BulkInsert<T>(T item, params Func<T, object>[] selectors)
        {
            return Run(DapperPlusActionKind.Insert, new List<T> { item }, selectors, null);
        }

        [OverloadResolutionPriority(1)]
        public DapperPlusActionSet<T> BulkInsert<T>(IEnumerable<T> items, params Func<T, object>[] selectors)
        {
            return Run(DapperPlusActionKind.Insert, new List<T>(items), selectors, null);
        }

        public DapperPlusActionSet<T> BulkUpdate<T>(T item, params Func<T, object>[] selectors)
        {
            return Run(DapperPlusActionKind.Update, new List<T> { item }, selectors, null);
        }

        [OverloadResolutionPriority(1)]
        public DapperPlusActionSet<T> BulkUpdate<T>(IEnumerable<T> items, params Func<T, object>[] selectors)
        {
            return Run(DapperPlusActionKind.Update, new List<T>(items), selectors, null);
        }

        public DapperPlusActionSet<T> BulkMerge<T>(T item, params Func<T, object>[] selectors)
        {
            return Run(DapperPlusActionKind.Merge, new List<T> { item }, selectors, null);
        }

        [OverloadResolutionPriority(1)]
        public DapperPlusActionSet<T> BulkMerge<T>(IEnumerable<T> items, params Func<T, object>[] selectors)
        {
            return Run(DapperPlusActionKind.Merge, new List<T>(items), selectors, null);
        }

        public DapperPlusActionSet<T> BulkDelete<T>(T item, params Func<T, object>[] selectors)
        {
            return Run(DapperPlusActionKind.Delete, new List<T> { item }, selectors, null);
        }

        [OverloadResolutionPriority(1)]
        public DapperPlusActionSet<T> BulkDelete<T>(IEnumerable<T> items, params Func<T, object>[] selectors)
        {
            return Run(DapperPlusActionKind.Delete, new List<T>(items), selectors, null);
        }

        /// <summary>Merges with options for this call.</summary>
        public DapperPlusActionSet<T> BulkMerge<T>(T item, Action<BulkOperation<T>> options)
        {
            return Run(DapperPlusActionKind.Merge, new List<T> { item }, null, options);
        }

        /// <summary>Merges with options for this call.</summary>
        [OverloadResolutionPriority(1)]
        public DapperPlusActionSet<T> BulkMerge<T>(IEnumerable<T> items, Action<BulkOperation<T>> options)
        {
            return Run(DapperPlusActionKind.Merge, new List<T>(items), null, options);
        }

        /// <summary>Updates with options for this call. The work is done before the returned task.</summary>
        public Task<DapperPlusActionSet<T>> BulkUpdateAsync<T>(T item, Action<BulkOperation<T>> options)
        {
            return AsTask(() => Run(DapperPlusActionKind.Update, new List<T> { item }, null, options));
        }

        /// <summary>Updates with options for this call. The work is done before the returned task.</summary>
        [OverloadResolutionPriority(1)]
        public Task<DapperPlusActionSet<T>> BulkUpdateAsync<T>(IEnumerable<T> items, Action<BulkOperation<T>> options)
        {
            return AsTask(() => Run(DapperPlusActionKind.Update, new List<T>(items), null, options));
        }

        /// <summary>Merges with options for this call. The work is done before the returned task.</summary>
        public Task<DapperPlusActionSet<T>> BulkMergeAsync<T>(T item, Action<BulkOperation<T>> options)
        {
            return AsTask(() => Run(DapperPlusActionKind.Merge, new List<T> { item }, null, options));
        }

        /// <summary>Merges with options for this call. The work is done before the returned task.</summary>
        [OverloadResolutionPriority(1)]
        public Task<DapperPlusActionSet<T>> BulkMergeAsync<T>(IEnumerable<T> items, Action<BulkOperation<T>> options)
        {
            return AsTask(() => Run(DapperPlusActionKind.Merge, new List<T>(items), null, options));
        }

        /// <summary>
        /// Runs the actions the callback makes on this context. They run on the caller's thread, one after
        /// the other as the callback makes them, before the returned task.
        /// </summary>
        public Task BulkActionAsync(Action<DapperPlusContext> action)
        {
            try
            {
                action(this);
                return Task.CompletedTask;
            }
            catch (Exception e)
            {
                return Task.FromException(e);
            }
        }

        private static Task<TResult> AsTask<TResult>(Func<TResult> work)
        {
            try
            {
                return Task.FromResult(work());
            }
            catch (Exception e)
            {
                return Task.FromException<TResult>(e);
            }
        }

        internal DapperPlusActionSet<T> Run<T>(DapperPlusActionKind kind, List<T> items, Func<T, object>[] selectors, Action<BulkOperation<T>> options)
        {
            BulkSettings callSettings = null;
            if (options != null)
            {
                var operation = new BulkOperation<T>();
                options(operation);
                callSettings = new BulkSettings();
                ((IBulkOptions)operation).CopyTo(callSettings);
            }
            BulkEngine.Execute(this, kind, BulkEngine.Flatten(items), callSettings);
            var set = new DapperPlusActionSet<T>(this, kind, items);
            if (selectors != null && selectors.Length > 0) set.Also(kind, selectors);
            return set;
        }

        public void Dispose()
        {
            if (_ownsConnection) Connection?.Dispose();
        }
    }
}

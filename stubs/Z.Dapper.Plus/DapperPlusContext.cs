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

        /// <summary>The newest context made on each connection: actions made on the connection itself use its mappings.</summary>
        private static readonly ConditionalWeakTable<IDbConnection, DapperPlusContext> OnConnection = new ConditionalWeakTable<IDbConnection, DapperPlusContext>();

        private readonly bool _ownsConnection;
        private readonly DapperPlusContext _lender;
        private BulkOperation _options;

        public IDbConnection Connection { get; set; }
        public IDbTransaction Transaction { get; set; }

        /// <summary>A context on a new MySQL connection to the given connection string, closed when the context is disposed.</summary>
        public DapperPlusContext(string connectionString)
            : this(new MySql.Data.MySqlClient.MySqlConnection(connectionString), null)
        {
            _ownsConnection = true;
        }

        /// <summary>A context with no connection yet: set Connection (or call BeginTransaction(connection)) before its first action.</summary>
        public DapperPlusContext()
        {
        }

        public DapperPlusContext(IDbConnection connection)
            : this(connection, null)
        {
        }

        public DapperPlusContext(IDbConnection connection, IDbTransaction transaction)
        {
            Connection = connection ?? transaction?.Connection;
            Transaction = transaction;
            if (Connection != null) OnConnection.AddOrUpdate(Connection, this);
        }

        private DapperPlusContext(IDbConnection connection, IDbTransaction transaction, DapperPlusContext lender)
        {
            Connection = connection;
            Transaction = transaction;
            _lender = lender;
        }

        /// <summary>
        /// The context of an action made on a connection or transaction itself: it uses the mappings
        /// of the newest context made on that connection, else the process-wide ones.
        /// </summary>
        internal static DapperPlusContext For(IDbConnection connection, IDbTransaction transaction)
        {
            connection = connection ?? transaction.Connection;
            OnConnection.TryGetValue(connection, out var lender);
            return new DapperPlusContext(connection, transaction, lender);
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

        /// <summary>Another name of Entity&lt;T&gt;().</summary>
        public DapperPlusEntityMapper<T> EntityMap<T>()
        {
            return Entity<T>(null);
        }

        /// <summary>This context's mapping of T, set up by the given callback.</summary>
        public DapperPlusEntityMapper<T> Entity<T>(Action<DapperPlusEntityMapper<T>> configure)
        {
            var mapper = Entity<T>(null);
            configure(mapper);
            return mapper;
        }

        /// <summary>This context's mapping of T under a mapping name (null is the default mapping).</summary>
        [OverloadResolutionPriority(1)]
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

        /// <summary>The mapping of a class: this context's, else its lender's, else the process-wide one, else none.</summary>
        internal EntityMap FindMap(Type type)
        {
            var key = DapperPlusManager.MapKey(type, null);
            lock (_mappings)
            {
                if (_mappings.TryGetValue(key, out var map)) return map;
            }
            if (_lender != null) return _lender.FindMap(type);
            return DapperPlusManager.Mappings.TryGetValue(key, out var global) ? global : null;
        }

        /// <summary>
        /// Inserts the row (or the rows of a list) and the rows reached from it through its navigation
        /// properties that are not in the table yet, parents first, identities set back.
        /// </summary>
        public void Insert<T>(T item)
        {
            BulkEngine.ExecuteGraph(this, DapperPlusActionKind.Insert, BulkEngine.Flatten(new object[] { item }));
        }

        /// <summary>As Insert; returns the identity the database gave the row.</summary>
        public long InsertGetIdentity<T>(T item)
        {
            Insert(item);
            return Convert.ToInt64(BulkEngine.IdentityOf(this, item));
        }

        /// <summary>Updates by key the row (or the rows of a list) and the rows reached from it through its navigation properties.</summary>
        public void Update<T>(T item)
        {
            BulkEngine.ExecuteGraph(this, DapperPlusActionKind.Update, BulkEngine.Flatten(new object[] { item }));
        }

        /// <summary>
        /// Merges the row (or the rows of a list) and the rows reached from it through its navigation
        /// properties, parents first: new rows are inserted, existing ones updated by key.
        /// </summary>
        public void BulkSave<T>(T item)
        {
            BulkEngine.ExecuteGraph(this, DapperPlusActionKind.Merge, BulkEngine.Flatten(new object[] { item }));
        }

        /// <summary>Inserts the given rows of any classes, each with its mapping; with none given it writes nothing.</summary>
        public void BulkInsert(params object[] items)
        {
            BulkEngine.Execute(this, DapperPlusActionKind.Insert, BulkEngine.Flatten(items), null);
        }

        /// <summary>The actions of this context are written when called, so nothing is left to save.</summary>
        public void SaveChanges()
        {
        }

        /// <summary>Starts a transaction on the connection for this context's next actions; when one is open already, they go on in it.</summary>
        public void BeginTransaction()
        {
            if (Transaction != null) return;
            if (Connection == null) throw new InvalidOperationException("The context has no connection to start a transaction on.");
            if (Connection.State != ConnectionState.Open) Connection.Open();
            Transaction = Connection.BeginTransaction();
        }

        /// <summary>As BeginTransaction(), on the given connection, which becomes this context's.</summary>
        public void BeginTransaction(IDbConnection connection)
        {
            if (Connection != connection)
            {
                Connection = connection;
                Transaction = null;
                OnConnection.AddOrUpdate(connection, this);
            }
            BeginTransaction();
        }

        /// <summary>Commits the transaction the context's actions ran in, if one is open.</summary>
        public void CommitTransaction()
        {
            if (Transaction == null) return;
            Transaction.Commit();
            Transaction = null;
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

        /// <summary>Updates with options for this call.</summary>
        public DapperPlusActionSet<T> BulkUpdate<T>(T item, Action<BulkOperation<T>> options)
        {
            return Run(DapperPlusActionKind.Update, new List<T> { item }, null, options);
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
            if (Connection != null && OnConnection.TryGetValue(Connection, out var current) && current == this) OnConnection.Remove(Connection);
            if (_ownsConnection) Connection?.Dispose();
        }
    }
}

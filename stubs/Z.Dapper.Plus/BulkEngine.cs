// Stand-in for the Z.Dapper.Plus package, written for this project: the SQL the bulk actions run.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using Dapper;
using Z.BulkOperations;

namespace Z.Dapper.Plus
{
    /// <summary>
    /// Writes rows with plain SQL on the given connection and transaction (MariaDB / MySQL syntax), every
    /// value a parameter. Table: the mapped name, else the class name. Columns: the public scalar
    /// properties (numbers, text, dates, Guid, enums, byte arrays and their nullables) that are not
    /// ignored and, when the table can be read from information_schema, that the table has.
    /// </summary>
    internal static class BulkEngine
    {
        /// <summary>
        /// Every statement here waits up to this fixed 600 seconds. Z.Dapper.Plus instead takes the
        /// timeout from its BatchTimeout option.
        /// </summary>
        private const int CommandTimeout = 600;
        /// <summary>
        /// Each multi-row INSERT holds at most this fixed 200 rows. Z.Dapper.Plus instead takes the
        /// batch size from its BatchSize option.
        /// </summary>
        private const int RowsPerInsert = 200;

        private static readonly ConcurrentDictionary<string, TableInfo> Tables = new ConcurrentDictionary<string, TableInfo>();
        private static readonly ConcurrentDictionary<string, long> Steps = new ConcurrentDictionary<string, long>();
        private static readonly ConcurrentDictionary<Type, PropertyInfo[]> Scalars = new ConcurrentDictionary<Type, PropertyInfo[]>();
        private static readonly ConcurrentDictionary<Type, PropertyInfo[]> Navs = new ConcurrentDictionary<Type, PropertyInfo[]>();

        private class TableInfo
        {
            public bool Known;
            public Dictionary<string, string> Columns = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public List<string> PrimaryKey = new List<string>();
            public string AutoIncrement;
        }

        private class Column
        {
            public PropertyInfo Property;
            public string Name;
        }

        private class Plan
        {
            public Type Type;
            public string Table;
            public List<Column> Columns = new List<Column>();
            public Column Identity;
            public bool KeepIdentity;
            public List<Column> Keys = new List<Column>();
            public EntityMap Map;
            public BulkSettings Settings;
        }

        private class ColumnInfoRow
        {
            public string Name { get; set; }
            public string ColumnKey { get; set; }
            public string Extra { get; set; }
        }

        /// <summary>The rows in a list, lists inside it opened up, nulls left out, each row once.</summary>
        public static List<object> Flatten(IEnumerable items)
        {
            var result = new List<object>();
            var seen = new HashSet<object>(ReferenceEqualityComparer.Instance);
            Add(items, result, seen);
            return result;
        }

        private static void Add(object item, List<object> result, HashSet<object> seen)
        {
            if (item == null) return;
            if (item is IEnumerable list && !(item is string) && !(item is byte[]))
            {
                foreach (var x in list) Add(x, result, seen);
                return;
            }
            if (seen.Add(item)) result.Add(item);
        }

        /// <summary>
        /// The property names when every picked value is an anonymous object (x => new { x.A, x.B }) whose
        /// members are all properties of the row class: the columns a chained action is to write. Else null.
        /// </summary>
        public static List<string> ColumnsNamed(Type rowType, List<object> picked)
        {
            if (picked.Count == 0 || picked.Any(p => p == null || !IsAnonymous(p.GetType()))) return null;
            var names = picked[0].GetType().GetProperties().Select(p => p.Name).ToList();
            return names.Count > 0 && names.All(n => rowType.GetProperty(n) != null) ? names : null;
        }

        private static bool IsAnonymous(Type t)
        {
            return t.IsDefined(typeof(CompilerGeneratedAttribute), false) && t.Name.Contains("AnonymousType");
        }

        /// <summary>The list with each row once (the first time it comes).</summary>
        public static List<T> Distinct<T>(List<T> items)
        {
            var seen = new HashSet<object>(ReferenceEqualityComparer.Instance);
            var result = new List<T>();
            foreach (var item in items)
            {
                if (item == null) continue;
                if (item is ValueType || seen.Add(item)) result.Add(item);
            }
            return result;
        }

        /// <summary>Runs the work on the context's connection (opened for it when closed, and closed after) and transaction.</summary>
        private static void OnConnection(DapperPlusContext context, Action<IDbConnection, IDbTransaction> work)
        {
            var conn = context.Connection;
            if (conn == null) throw new InvalidOperationException("The bulk action has no connection: give the context one.");
            var opened = false;
            if (conn.State != ConnectionState.Open)
            {
                conn.Open();
                opened = true;
            }
            try
            {
                work(conn, context.Transaction);
            }
            finally
            {
                if (opened) conn.Close();
            }
        }

        /// <summary>Writes the rows, grouped by class in the order they come, then calls each row's AfterAction.</summary>
        public static void Execute(DapperPlusContext context, DapperPlusActionKind kind, List<object> rows, BulkSettings callSettings)
        {
            if (rows == null || rows.Count == 0) return;
            OnConnection(context, (conn, tran) => Write(context, kind, rows, callSettings, conn, tran));
        }

        private static void Write(DapperPlusContext context, DapperPlusActionKind kind, List<object> rows, BulkSettings callSettings, IDbConnection conn, IDbTransaction tran)
        {
            foreach (var group in rows.GroupBy(r => EntityType(r.GetType())))
            {
                var plan = MakePlan(context, group.Key, conn, tran, callSettings);
                var list = group.ToList();
                switch (kind)
                {
                    case DapperPlusActionKind.Insert:
                        Insert(plan, conn, tran, list, DapperPlusActionKind.Insert);
                        break;
                    case DapperPlusActionKind.Update:
                        // Updates run one UPDATE statement per row, and merges and deletes below
                        // also go row by row, each merge first running its own SELECT.
                        // Z.Dapper.Plus instead handles the rows as a set, many per statement.
                        foreach (var row in list)
                        {
                            Update(plan, conn, tran, row, false);
                            After(plan, DapperPlusActionKind.Update, row);
                        }
                        break;
                    case DapperPlusActionKind.Merge:
                        foreach (var row in list) Merge(plan, conn, tran, row);
                        break;
                    case DapperPlusActionKind.Delete:
                        foreach (var row in list) Delete(plan, conn, tran, row);
                        break;
                    default:
                        throw new ArgumentException("Not a bulk action: " + kind);
                }
            }
        }

        // ---- graphs ----

        /// <summary>
        /// Writes the given rows and every row reached from them through their navigation properties
        /// (rows and lists of rows of the entity classes' assembly, not ignored in the mapping, read
        /// without lazy loading), one class after the other, parents first: a row in another's list
        /// is its child, a row another names alone is its parent. So each parent's AfterAction can
        /// set its children's keys before they are written. An insert writes the given rows and the
        /// reached rows that have no identity yet (the others are in the table already).
        /// </summary>
        public static void ExecuteGraph(DapperPlusContext context, DapperPlusActionKind kind, List<object> roots)
        {
            if (roots.Count == 0) return;
            var assembly = EntityType(roots[0].GetType()).Assembly;
            var rows = new List<object>(roots);
            var seen = new HashSet<object>(roots, ReferenceEqualityComparer.Instance);
            var parentsOf = new Dictionary<Type, HashSet<Type>>();
            for (var i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                var type = EntityType(row.GetType());
                var map = context.FindMap(type);
                foreach (var nav in Navigations(type, assembly))
                {
                    if (map != null && map.Ignored.Contains(nav.Name)) continue;
                    var value = ReadNavigation(nav, type, row);
                    if (value == null) continue;
                    var many = value is IEnumerable;
                    foreach (var other in many ? ((IEnumerable)value).Cast<object>() : new[] { value })
                    {
                        if (other == null) continue;
                        var otherType = EntityType(other.GetType());
                        if (otherType != type)
                        {
                            var child = many ? otherType : type;
                            if (!parentsOf.TryGetValue(child, out var parents)) parentsOf[child] = parents = new HashSet<Type>();
                            parents.Add(many ? type : otherType);
                        }
                        if (seen.Add(other)) rows.Add(other);
                    }
                }
            }

            var given = new HashSet<object>(roots, ReferenceEqualityComparer.Instance);
            OnConnection(context, (conn, tran) =>
            {
                foreach (var type in ParentsFirst(rows.Select(r => EntityType(r.GetType())).Distinct().ToList(), parentsOf))
                {
                    var list = rows.Where(r => EntityType(r.GetType()) == type).ToList();
                    if (kind == DapperPlusActionKind.Insert)
                    {
                        var plan = MakePlan(context, type, conn, tran, null);
                        list = list.Where(r => given.Contains(r) || plan.Identity == null || IsDefault(plan.Identity.Property.GetValue(r), plan.Identity.Property.PropertyType)).ToList();
                    }
                    if (list.Count > 0) Write(context, kind, list, null, conn, tran);
                }
            });
        }

        /// <summary>The value of the row's identity (its mapped one, else the table's auto-increment column), or null.</summary>
        public static object IdentityOf(DapperPlusContext context, object row)
        {
            object identity = null;
            OnConnection(context, (conn, tran) => identity = MakePlan(context, EntityType(row.GetType()), conn, tran, null).Identity?.Property.GetValue(row));
            return identity;
        }

        /// <summary>The classes in an order where each comes after its parents (in the order found when they form a circle).</summary>
        private static List<Type> ParentsFirst(List<Type> types, Dictionary<Type, HashSet<Type>> parentsOf)
        {
            var done = new List<Type>();
            var left = new List<Type>(types);
            while (left.Count > 0)
            {
                var next = left.FirstOrDefault(t => !parentsOf.TryGetValue(t, out var parents) || parents.All(p => done.Contains(p) || !left.Contains(p))) ?? left[0];
                done.Add(next);
                left.Remove(next);
            }
            return done;
        }

        private static IEnumerable<PropertyInfo> Navigations(Type type, Assembly assembly)
        {
            return Navs.GetOrAdd(type, t => t.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.GetIndexParameters().Length == 0 && !IsScalar(p.PropertyType) && RowClass(p.PropertyType) != null)
                .Where(p => !p.GetCustomAttributes(true).Any(a => a.GetType().Name == "NotMappedAttribute"))
                .ToArray()).Where(p => RowClass(p.PropertyType).Assembly == assembly);
        }

        /// <summary>The row class a navigation property holds: its own type, or the element type of a list.</summary>
        private static Type RowClass(Type t)
        {
            if (t.IsClass && !typeof(IEnumerable).IsAssignableFrom(t)) return t;
            var list = t.IsGenericType && t.GetGenericTypeDefinition() == typeof(IEnumerable<>) ? t
                : t.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));
            var element = list?.GetGenericArguments()[0];
            return element != null && element.IsClass && element != typeof(string) ? element : null;
        }

        /// <summary>A navigation's value, read from its field when it has one, so no lazy loading is started.</summary>
        private static object ReadNavigation(PropertyInfo nav, Type type, object row)
        {
            var field = type.GetField("<" + nav.Name + ">k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic);
            return field != null ? field.GetValue(row) : nav.GetValue(row);
        }

        private static Type EntityType(Type type)
        {
            // Entity Framework's change-tracking proxies stand for their base class.
            while (type.BaseType != null && type.Namespace == "System.Data.Entity.DynamicProxies") type = type.BaseType;
            return type;
        }

        private static void After(Plan plan, DapperPlusActionKind kind, object row)
        {
            plan.Map?.AfterAction?.Invoke(kind, row);
        }

        // ---- inserts ----

        private static void Insert(Plan plan, IDbConnection conn, IDbTransaction tran, List<object> rows, DapperPlusActionKind reportAs)
        {
            var batch = new List<object>();
            var numbered = new List<object>();
            foreach (var row in rows)
            {
                if (plan.Settings.InsertIfNotExists && plan.Keys.Count > 0 && !KeyIsDefault(plan, row) && Find(plan, conn, tran, row) != null)
                {
                    continue;
                }
                var list = NeedsGeneratedId(plan, row) ? numbered : batch;
                list.Add(row);
                if (list.Count == RowsPerInsert)
                {
                    if (list == numbered) InsertNumbered(plan, conn, tran, list, reportAs);
                    else InsertMany(plan, conn, tran, list, reportAs);
                    list.Clear();
                }
            }
            if (numbered.Count > 0) InsertNumbered(plan, conn, tran, numbered, reportAs);
            if (batch.Count > 0) InsertMany(plan, conn, tran, batch, reportAs);
        }

        /// <summary>
        /// Inserts rows the database numbers and sets their identities. In one statement when the server
        /// gives the rows of one multi-row insert consecutive numbers (auto-increment lock mode 0 or 1:
        /// the first is LAST_INSERT_ID(), the next ones follow by auto_increment_increment); else row by row.
        /// </summary>
        private static void InsertNumbered(Plan plan, IDbConnection conn, IDbTransaction tran, List<object> rows, DapperPlusActionKind reportAs)
        {
            var step = rows.Count > 1 ? ConsecutiveStep(conn, tran) : 0;
            if (step <= 0)
            {
                foreach (var row in rows)
                {
                    InsertOne(plan, conn, tran, row);
                    After(plan, reportAs, row);
                }
                return;
            }
            var cols = InsertColumns(plan, false);
            var p = new DynamicParameters();
            var sql = new StringBuilder();
            sql.Append("INSERT INTO ").Append(Quote(plan.Table)).Append(" (").Append(string.Join(", ", cols.Select(c => Quote(c.Name)))).Append(") VALUES ");
            for (var r = 0; r < rows.Count; r++)
            {
                if (r > 0) sql.Append(", ");
                var row = rows[r];
                sql.Append("(").Append(string.Join(", ", cols.Select((c, i) => Param(p, "r" + r + "_" + i, c.Property.GetValue(row))))).Append(")");
            }
            sql.Append("; SELECT LAST_INSERT_ID();");
            var first = Convert.ToInt64(conn.ExecuteScalar(sql.ToString(), p, tran, CommandTimeout));
            for (var r = 0; r < rows.Count; r++)
            {
                SetValue(plan.Identity.Property, rows[r], first + r * step);
            }
            foreach (var row in rows) After(plan, reportAs, row);
        }

        /// <summary>auto_increment_increment when multi-row inserts get consecutive numbers on this server, else 0.</summary>
        private static long ConsecutiveStep(IDbConnection conn, IDbTransaction tran)
        {
            var key = ((conn as DbConnection)?.DataSource ?? "") + "|" + conn.Database;
            return Steps.GetOrAdd(key, _ =>
            {
                try
                {
                    var row = conn.Query("SELECT @@innodb_autoinc_lock_mode AS mode, @@auto_increment_increment AS step", null, tran).First() as IDictionary<string, object>;
                    var mode = Convert.ToInt64(row["mode"]);
                    return mode == 0 || mode == 1 ? Convert.ToInt64(row["step"]) : 0;
                }
                catch (DbException)
                {
                    return 0;
                }
            });
        }

        /// <summary>True when the database numbers the row: it has an identity that is not kept from the row.</summary>
        private static bool NeedsGeneratedId(Plan plan, object row)
        {
            if (plan.Identity == null) return false;
            return !plan.KeepIdentity || IsDefault(plan.Identity.Property.GetValue(row), plan.Identity.Property.PropertyType);
        }

        private static List<Column> InsertColumns(Plan plan, bool withIdentity)
        {
            return plan.Columns.Where(c => c != plan.Identity || withIdentity).ToList();
        }

        private static void InsertOne(Plan plan, IDbConnection conn, IDbTransaction tran, object row)
        {
            var cols = InsertColumns(plan, false);
            var p = new DynamicParameters();
            var sql = new StringBuilder();
            sql.Append("INSERT INTO ").Append(Quote(plan.Table)).Append(" (").Append(string.Join(", ", cols.Select(c => Quote(c.Name)))).Append(") VALUES (");
            sql.Append(string.Join(", ", cols.Select((c, i) => Param(p, "v" + i, c.Property.GetValue(row)))));
            sql.Append("); SELECT LAST_INSERT_ID();");
            var id = conn.ExecuteScalar(sql.ToString(), p, tran, CommandTimeout);
            SetValue(plan.Identity.Property, row, id);
        }

        private static void InsertMany(Plan plan, IDbConnection conn, IDbTransaction tran, List<object> rows, DapperPlusActionKind reportAs)
        {
            var cols = InsertColumns(plan, plan.Identity != null);
            var p = new DynamicParameters();
            var sql = new StringBuilder();
            sql.Append("INSERT INTO ").Append(Quote(plan.Table)).Append(" (").Append(string.Join(", ", cols.Select(c => Quote(c.Name)))).Append(") VALUES ");
            for (var r = 0; r < rows.Count; r++)
            {
                if (r > 0) sql.Append(", ");
                var row = rows[r];
                sql.Append("(").Append(string.Join(", ", cols.Select((c, i) => Param(p, "r" + r + "_" + i, c.Property.GetValue(row))))).Append(")");
            }
            conn.Execute(sql.ToString(), p, tran, CommandTimeout);
            foreach (var row in rows) After(plan, reportAs, row);
        }

        // ---- updates, merges, deletes ----

        private static int Update(Plan plan, IDbConnection conn, IDbTransaction tran, object row, bool forMerge)
        {
            RequireKey(plan);
            var p = new DynamicParameters();
            var sets = new List<string>();
            var i = 0;
            foreach (var c in plan.Columns)
            {
                if (c == plan.Identity || plan.Keys.Contains(c)) continue;
                if (forMerge && Names(plan.Settings.IgnoreOnMergeUpdate).Contains(c.Property.Name)) continue;
                var value = c.Property.GetValue(row);
                if (plan.Settings.ExcludeDefaults && IsDefault(value, c.Property.PropertyType)) continue;
                sets.Add(Quote(c.Name) + " = " + Param(p, "s" + i++, value));
            }
            if (sets.Count == 0) return 0;
            var sql = "UPDATE " + Quote(plan.Table) + " SET " + string.Join(", ", sets) + " WHERE " + KeyCondition(plan, p, row);
            if (forMerge && plan.Settings.MergeMatchedAndOneNot != null && plan.Settings.MergeMatchedAndOneNot.Count > 0)
            {
                var same = new List<string>();
                var j = 0;
                foreach (var name in plan.Settings.MergeMatchedAndOneNot)
                {
                    var c = plan.Columns.FirstOrDefault(x => string.Equals(x.Property.Name, name, StringComparison.OrdinalIgnoreCase));
                    if (c == null) continue;
                    same.Add(Quote(c.Name) + " <=> " + Param(p, "m" + j++, c.Property.GetValue(row)));
                }
                if (same.Count > 0) sql += " AND NOT (" + string.Join(" AND ", same) + ")";
            }
            return conn.Execute(sql, p, tran, CommandTimeout);
        }

        private static void Merge(Plan plan, IDbConnection conn, IDbTransaction tran, object row)
        {
            RequireKey(plan);
            // A row whose only key is its identity, still unset, is new.
            var isNew = plan.Keys.Count == 1 && plan.Keys[0] == plan.Identity && KeyIsDefault(plan, row);
            if (!isNew)
            {
                var found = Find(plan, conn, tran, row);
                if (found != null)
                {
                    Update(plan, conn, tran, row, true);
                    if (plan.Identity != null && !plan.Keys.Contains(plan.Identity) && found["v"] != null && !(found["v"] is DBNull))
                    {
                        SetValue(plan.Identity.Property, row, found["v"]);
                    }
                    After(plan, DapperPlusActionKind.Merge, row);
                    return;
                }
            }
            if (NeedsGeneratedId(plan, row))
            {
                InsertOne(plan, conn, tran, row);
                After(plan, DapperPlusActionKind.Merge, row);
            }
            else
            {
                InsertMany(plan, conn, tran, new List<object> { row }, DapperPlusActionKind.Merge);
            }
        }

        private static void Delete(Plan plan, IDbConnection conn, IDbTransaction tran, object row)
        {
            RequireKey(plan);
            var p = new DynamicParameters();
            conn.Execute("DELETE FROM " + Quote(plan.Table) + " WHERE " + KeyCondition(plan, p, row), p, tran, CommandTimeout);
            After(plan, DapperPlusActionKind.Delete, row);
        }

        /// <summary>The existing row with the same key (its identity as "v"), or null.</summary>
        private static IDictionary<string, object> Find(Plan plan, IDbConnection conn, IDbTransaction tran, object row)
        {
            var p = new DynamicParameters();
            var what = plan.Identity != null ? Quote(plan.Identity.Name) : "NULL";
            var sql = "SELECT 1 AS e, " + what + " AS v FROM " + Quote(plan.Table) + " WHERE " + KeyCondition(plan, p, row) + " LIMIT 1";
            var found = conn.Query(sql, p, tran, true, CommandTimeout).FirstOrDefault();
            return found as IDictionary<string, object>;
        }

        private static string KeyCondition(Plan plan, DynamicParameters p, object row)
        {
            return string.Join(" AND ", plan.Keys.Select((c, i) => Quote(c.Name) + " <=> " + Param(p, "k" + i, c.Property.GetValue(row))));
        }

        private static bool KeyIsDefault(Plan plan, object row)
        {
            return plan.Keys.All(c => IsDefault(c.Property.GetValue(row), c.Property.PropertyType));
        }

        private static void RequireKey(Plan plan)
        {
            if (plan.Keys.Count == 0)
            {
                throw new InvalidOperationException("No key is known for " + plan.Type.Name + " (table " + plan.Table + "): map one with Key or Identity.");
            }
        }

        // ---- the plan of one class ----

        private static Plan MakePlan(DapperPlusContext context, Type type, IDbConnection conn, IDbTransaction tran, BulkSettings callSettings)
        {
            var map = context.FindMap(type);
            var plan = new Plan { Type = type, Map = map, Table = map?.TableName ?? type.Name };

            var settings = new BulkSettings();
            if (map?.BulkOptions != null)
            {
                var operation = Activator.CreateInstance(typeof(BulkOperation<>).MakeGenericType(type));
                map.BulkOptions(operation);
                ((IBulkOptions)operation).CopyTo(settings);
            }
            settings.Apply(context.Settings(callSettings));
            plan.Settings = settings;

            var table = ReadTable(conn, tran, plan.Table);
            foreach (var prop in ScalarProperties(type))
            {
                if (map != null && map.Ignored.Contains(prop.Name)) continue;
                string name = prop.Name;
                if (table.Known && !table.Columns.TryGetValue(prop.Name, out name)) continue;
                plan.Columns.Add(new Column { Property = prop, Name = name });
            }

            Column ByName(string n) => n == null ? null : plan.Columns.FirstOrDefault(c => string.Equals(c.Property.Name, n, StringComparison.OrdinalIgnoreCase));
            Column ByColumn(string n) => n == null ? null : plan.Columns.FirstOrDefault(c => string.Equals(c.Name, n, StringComparison.OrdinalIgnoreCase));

            if (map?.IdentityName != null)
            {
                plan.Identity = ByName(map.IdentityName)
                    ?? throw new InvalidOperationException("The identity " + map.IdentityName + " of " + type.Name + " is not a column of " + plan.Table + ".");
            }
            else
            {
                plan.Identity = ByColumn(table.AutoIncrement);
            }
            plan.KeepIdentity = map != null && map.KeepIdentity;

            List<Column> keys = null;
            if (settings.PrimaryKeys != null) keys = settings.PrimaryKeys.Select(ByName).ToList();
            else if (map != null && map.KeyNames.Count > 0) keys = map.KeyNames.Select(ByName).ToList();
            else if (map?.IdentityName != null) keys = new List<Column> { plan.Identity };
            else if (table.PrimaryKey.Count > 0) keys = table.PrimaryKey.Select(ByColumn).ToList();
            else if (plan.Identity != null) keys = new List<Column> { plan.Identity };
            else
            {
                var stripped = type.Name.IndexOf('_') > 0 ? type.Name.Substring(type.Name.IndexOf('_') + 1) : type.Name;
                var candidates = new[] { "Id", type.Name + "Id", type.Name.Replace("_", "") + "Id", stripped.Replace("_", "") + "Id" };
                var c = candidates.Select(ByName).FirstOrDefault(x => x != null);
                keys = c == null ? new List<Column>() : new List<Column> { c };
            }
            if (keys.Any(k => k == null)) throw new InvalidOperationException("A key of " + type.Name + " is not a column of " + plan.Table + ".");
            plan.Keys = keys;
            if (settings.ColumnInput != null)
            {
                var input = Names(settings.ColumnInput);
                plan.Columns = plan.Columns.Where(c => input.Contains(c.Property.Name) || c == plan.Identity || plan.Keys.Contains(c)).ToList();
            }
            return plan;
        }

        private static TableInfo ReadTable(IDbConnection conn, IDbTransaction tran, string table)
        {
            var key = ((conn as DbConnection)?.DataSource ?? "") + "|" + conn.Database + "|" + table;
            if (Tables.TryGetValue(key, out var cached)) return cached;
            var info = new TableInfo();
            try
            {
                var rows = conn.Query<ColumnInfoRow>(
                    "SELECT COLUMN_NAME AS Name, COLUMN_KEY AS ColumnKey, EXTRA AS Extra FROM information_schema.COLUMNS " +
                    "WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = @table ORDER BY ORDINAL_POSITION",
                    new { table }, tran).ToList();
                foreach (var r in rows)
                {
                    info.Columns[r.Name] = r.Name;
                    if (r.ColumnKey == "PRI") info.PrimaryKey.Add(r.Name);
                    if (r.Extra != null && r.Extra.IndexOf("auto_increment", StringComparison.OrdinalIgnoreCase) >= 0) info.AutoIncrement = r.Name;
                }
                info.Known = rows.Count > 0;
            }
            catch (DbException)
            {
                info.Known = false;
            }
            // A table not found is asked for again next time (it may be created meanwhile).
            if (info.Known) Tables[key] = info;
            return info;
        }

        private static PropertyInfo[] ScalarProperties(Type type)
        {
            return Scalars.GetOrAdd(type, t => t.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0 && p.GetSetMethod() != null && IsScalar(p.PropertyType))
                .Where(p => !p.GetCustomAttributes(true).Any(a => a.GetType().Name == "NotMappedAttribute"))
                .ToArray());
        }

        private static bool IsScalar(Type t)
        {
            t = Nullable.GetUnderlyingType(t) ?? t;
            return t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || t == typeof(DateTime)
                || t == typeof(DateTimeOffset) || t == typeof(TimeSpan) || t == typeof(Guid) || t == typeof(byte[]);
        }

        // ---- values ----

        private static HashSet<string> Names(List<string> names)
        {
            return new HashSet<string>(names ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
        }

        private static string Param(DynamicParameters p, string name, object value)
        {
            if (value != null && value.GetType().IsEnum) value = Convert.ChangeType(value, Enum.GetUnderlyingType(value.GetType()));
            p.Add(name, value);
            return "@" + name;
        }

        private static bool IsDefault(object value, Type type)
        {
            if (value == null) return true;
            if (!type.IsValueType || Nullable.GetUnderlyingType(type) != null) return false;
            return value.Equals(RuntimeHelpers.GetUninitializedObject(type));
        }

        private static void SetValue(PropertyInfo prop, object row, object value)
        {
            if (value == null || value is DBNull) return;
            var target = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
            prop.SetValue(row, target.IsInstanceOfType(value) ? value : Convert.ChangeType(value, target));
        }

        private static string Quote(string name)
        {
            return "`" + name.Replace("`", "``") + "`";
        }
    }
}

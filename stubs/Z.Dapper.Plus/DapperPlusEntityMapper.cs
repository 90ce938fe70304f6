// Stand-in for the Z.Dapper.Plus package, written for this project: only what the project's code calls.
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Z.BulkOperations;

namespace Z.Dapper.Plus
{
    /// <summary>What a mapping says about one entity class; read by the actions.</summary>
    internal class EntityMap
    {
        public Type Type;
        public string TableName;
        public string IdentityName;
        public bool KeepIdentity;
        public List<string> KeyNames = new List<string>();
        public HashSet<string> Ignored = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public Action<DapperPlusActionKind, object> AfterAction;
        public Action<object> BulkOptions;

        public EntityMap(Type type)
        {
            Type = type;
        }
    }

    /// <summary>The mapping of entity class T, chained from DapperPlusManager.Entity or DapperPlusContext.Entity.</summary>
    public class DapperPlusEntityMapper<T>
    {
        internal readonly EntityMap Map;

        internal DapperPlusEntityMapper(EntityMap map)
        {
            Map = map;
        }

        /// <summary>The table the rows go to (the class name when not given).</summary>
        public DapperPlusEntityMapper<T> Table(string tableName)
        {
            Map.TableName = tableName;
            return this;
        }

        /// <summary>The column the database numbers: left out of inserts and read back into the row after each insert.</summary>
        public DapperPlusEntityMapper<T> Identity(Expression<Func<T, object>> selector)
        {
            return Identity(selector, false);
        }

        /// <summary>As Identity(selector); with alsoKey the identity is also added to the key the rows are matched on.</summary>
        public DapperPlusEntityMapper<T> Identity(Expression<Func<T, object>> selector, bool alsoKey)
        {
            Map.IdentityName = ExpressionNames.Of(selector)[0];
            if (alsoKey && !Map.KeyNames.Contains(Map.IdentityName)) Map.KeyNames.Add(Map.IdentityName);
            return this;
        }

        /// <summary>Inserts write the identity values the rows carry instead of letting the database number them.</summary>
        public DapperPlusEntityMapper<T> KeepIdentity(bool value = true)
        {
            Map.KeepIdentity = value;
            return this;
        }

        /// <summary>The columns rows are matched on by update, merge and delete (the identity when not given).</summary>
        public DapperPlusEntityMapper<T> Key(Expression<Func<T, object>> selector)
        {
            foreach (var name in ExpressionNames.Of(selector))
            {
                if (!Map.KeyNames.Contains(name)) Map.KeyNames.Add(name);
            }
            return this;
        }

        /// <summary>Properties that are not columns.</summary>
        public DapperPlusEntityMapper<T> Ignore(Expression<Func<T, object>> selector)
        {
            foreach (var name in ExpressionNames.Of(selector)) Map.Ignored.Add(name);
            return this;
        }

        /// <summary>Called for each row after it is written, with the kind of action, once its identity is set.</summary>
        public DapperPlusEntityMapper<T> AfterAction(Action<DapperPlusActionKind, T> action)
        {
            Map.AfterAction = action == null ? null : (kind, row) => action(kind, (T)row);
            return this;
        }

        /// <summary>Another name of AfterAction.</summary>
        public DapperPlusEntityMapper<T> AfterCRUD(Action<DapperPlusActionKind, T> action)
        {
            return AfterAction(action);
        }

        /// <summary>Options applied to every action on this class.</summary>
        public DapperPlusEntityMapper<T> UseBulkOptions(Action<BulkOperation<T>> options)
        {
            Map.BulkOptions = options == null ? null : o => options((BulkOperation<T>)o);
            return this;
        }
    }
}

// Stand-in for MySql.Data.EntityFramework: turns EF6 query command trees into MariaDB SQL
// (own code, written for this project; not the package's source).
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using MySql.Data.MySqlClient;

namespace MySql.Data.EntityFramework
{
    /// <summary>
    /// A value while SQL is generated: either a scalar SQL expression, or a record (row, entity)
    /// whose members are values again. Records are flattened into columns only when a statement
    /// is written out, depth first in the order of the members.
    /// </summary>
    internal sealed class SqlValue
    {
        public string Sql;                                  // scalar
        public List<KeyValuePair<string, SqlValue>> Fields; // record

        public bool IsRecord { get { return Fields != null; } }

        public static SqlValue Scalar(string sql)
        {
            return new SqlValue { Sql = sql };
        }

        public static SqlValue Record()
        {
            return new SqlValue { Fields = new List<KeyValuePair<string, SqlValue>>() };
        }

        public void Add(string name, SqlValue value)
        {
            Fields.Add(new KeyValuePair<string, SqlValue>(name, value));
        }

        public SqlValue Member(string name)
        {
            if (Fields == null)
                throw new NotSupportedException("Member '" + name + "' asked of a scalar value (" + Sql + ").");
            foreach (var f in Fields)
                if (f.Key == name)
                    return f.Value;
            foreach (var f in Fields)
                if (string.Equals(f.Key, name, StringComparison.OrdinalIgnoreCase))
                    return f.Value;
            throw new NotSupportedException("The record has no member '" + name + "'.");
        }

        /// <summary>The scalar leaves, depth first, with the name of the member holding each.</summary>
        public void Leaves(string name, List<KeyValuePair<string, string>> into)
        {
            if (Fields == null)
            {
                into.Add(new KeyValuePair<string, string>(name, Sql));
                return;
            }
            foreach (var f in Fields)
                f.Value.Leaves(f.Key, into);
        }

        /// <summary>The same shape with the leaves replaced, in Leaves order.</summary>
        public SqlValue Rebuild(IEnumerator<string> leaves)
        {
            if (Fields == null)
            {
                leaves.MoveNext();
                return Scalar(leaves.Current);
            }
            var r = Record();
            foreach (var f in Fields)
                r.Add(f.Key, f.Value.Rebuild(leaves));
            return r;
        }
    }

    /// <summary>
    /// A conjunct of a WHERE clause. Equalities keep their two sides, so that a correlated one
    /// (inner column = outer column) can be lifted out of a derived table.
    /// </summary>
    internal sealed class SqlPredicate
    {
        public string Sql;
        public string Left;   // set for equalities only
        public string Right;
        public string Operator;

        public static SqlPredicate Of(string sql)
        {
            return new SqlPredicate { Sql = sql };
        }

        public static SqlPredicate Equality(string left, string right, string op = "=")
        {
            return new SqlPredicate { Sql = "(" + left + " " + op + " " + right + ")", Left = left, Right = right, Operator = op };
        }
    }

    /// <summary>
    /// One SELECT statement being built. Relational nodes add their clause to the statement of
    /// their input when SQL allows it, and otherwise wrap that statement as a derived table.
    /// </summary>
    internal sealed class SqlStatement
    {
        public string From;           // table references; null: no FROM
        public bool FromIsJoin;       // From holds more than one table reference
        public List<SqlPredicate> Where = new List<SqlPredicate>();
        public HashSet<string> LocalAliases = new HashSet<string>();
        public List<string> TieBreakers = new List<string>(); // orderings of joined inputs, kept after EF's sort keys
        public List<string> UniqueKey;  // expressions that identify a row of the FROM (null: unknown)
        public List<string> GroupBy;  // non-null: grouped (possibly with no keys)
        public List<string> OrderBy;
        public string Limit;
        public string Offset;
        public bool Distinct;
        public bool SingleRow;        // known to give at most one row
        public SqlValue Row;          // the element of the statement's rows

        public bool IsGrouped { get { return GroupBy != null; } }

        /// <summary>True when only FROM and the row are set, so its FROM can be reused as is.</summary>
        public bool IsPlainFrom
        {
            get { return From != null && Where.Count == 0 && GroupBy == null && Limit == null && Offset == null && !Distinct; }
        }

        public string ToSql(IList<KeyValuePair<string, string>> columns)
        {
            var sb = new StringBuilder();
            sb.Append("SELECT ");
            if (Distinct)
                sb.Append("DISTINCT ");
            if (columns.Count == 0)
                sb.Append("1 AS `X`");
            for (int i = 0; i < columns.Count; i++)
            {
                if (i > 0)
                    sb.Append(", ");
                sb.Append(columns[i].Value);
                if (columns[i].Key != null)
                {
                    sb.Append(" AS ");
                    sb.Append(SqlGenerator.QuoteIdentifier(columns[i].Key));
                }
            }
            if (From != null)
            {
                sb.Append("\nFROM ");
                sb.Append(From);
            }
            if (Where.Count > 0)
            {
                sb.Append("\nWHERE ");
                sb.Append(string.Join(" AND ", Where.Select(w => w.Sql)));
            }
            if (GroupBy != null && GroupBy.Count > 0)
            {
                sb.Append("\nGROUP BY ");
                sb.Append(string.Join(", ", GroupBy));
            }
            if (OrderBy != null && OrderBy.Count > 0)
            {
                sb.Append("\nORDER BY ");
                sb.Append(string.Join(", ", OrderBy));
            }
            if (Limit != null || Offset != null)
            {
                sb.Append("\nLIMIT ");
                sb.Append(Limit ?? "18446744073709551615");
                if (Offset != null)
                {
                    sb.Append(" OFFSET ");
                    sb.Append(Offset);
                }
            }
            return sb.ToString();
        }

        public bool NeedsParenthesesInSetOperation
        {
            get { return (OrderBy != null && OrderBy.Count > 0) || Limit != null || Offset != null; }
        }
    }

    /// <summary>
    /// Generates MariaDB SQL for a DbQueryCommandTree. Each expression yields either a
    /// SqlStatement (relational nodes) or a SqlValue (scalars and records).
    /// </summary>
    internal sealed class SqlGenerator : DbExpressionVisitor<object>
    {
        private readonly List<MySqlParameter> _parameters;
        private readonly Dictionary<string, SqlValue> _variables = new Dictionary<string, SqlValue>();
        private int _aliasCount;
        private int _parameterCount;

        public SqlGenerator(List<MySqlParameter> parameters)
        {
            _parameters = parameters;
        }

        public string GenerateQuery(DbQueryCommandTree tree)
        {
            var result = tree.Query.Accept(this);
            var statement = result as SqlStatement;
            if (statement == null)
            {
                statement = new SqlStatement { Row = (SqlValue)result };
            }
            return statement.ToSql(Columns(statement.Row));
        }

        // ----------------------------------------------------------------- helpers

        internal static string QuoteIdentifier(string name)
        {
            return "`" + name.Replace("`", "``") + "`";
        }

        private string NewAlias()
        {
            _aliasCount++;
            return "t" + _aliasCount.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>The output columns of a row: unique names (case-insensitive, at most 64 chars).</summary>
        private static List<KeyValuePair<string, string>> Columns(SqlValue row)
        {
            var leaves = new List<KeyValuePair<string, string>>();
            row.Leaves("X", leaves);
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var result = new List<KeyValuePair<string, string>>();
            foreach (var leaf in leaves)
            {
                var name = leaf.Key ?? "C";
                if (name.Length > 60)
                    name = name.Substring(0, 60);
                var candidate = name;
                int n = 1;
                while (!used.Add(candidate))
                {
                    n++;
                    candidate = name + "_" + n.ToString(CultureInfo.InvariantCulture);
                }
                result.Add(new KeyValuePair<string, string>(candidate, leaf.Value));
            }
            return result;
        }

        /// <summary>
        /// Turns a statement into a derived table of a new statement. MariaDB does not let a derived
        /// table refer to the enclosing query, so correlated equalities (inner = outer) are lifted:
        /// the inner side becomes a hidden column, the equality moves to the new statement, and a
        /// LIMIT/OFFSET becomes a ROW_NUMBER() per correlation value.
        /// </summary>
        private SqlStatement Wrap(SqlStatement inner)
        {
            var columns = Columns(inner.Row);
            var alias = NewAlias();
            var qualifiedAlias = QuoteIdentifier(alias);
            var names = columns.Select(c => qualifiedAlias + "." + QuoteIdentifier(c.Key)).ToList();
            var outer = new SqlStatement
            {
                Row = inner.Row.Rebuild(names.GetEnumerator()),
                SingleRow = inner.SingleRow,
            };
            outer.LocalAliases.Add(alias);

            // Correlated equalities that can be lifted.
            var lifted = new List<KeyValuePair<string, KeyValuePair<string, string>>>(); // inner side, (operator, outer side)
            var kept = new List<SqlPredicate>();
            bool liftable = !(inner.IsGrouped && inner.GroupBy.Count == 0)
                && !(inner.Distinct && (inner.Limit != null || inner.Offset != null));
            foreach (var predicate in inner.Where)
            {
                if (liftable && predicate.Left != null && RefersOutside(predicate.Sql, inner.LocalAliases))
                {
                    bool leftOut = RefersOutside(predicate.Left, inner.LocalAliases), rightOut = RefersOutside(predicate.Right, inner.LocalAliases);
                    if (!leftOut && rightOut && !RefersTo(predicate.Right, inner.LocalAliases))
                    {
                        lifted.Add(new KeyValuePair<string, KeyValuePair<string, string>>(predicate.Left, new KeyValuePair<string, string>(predicate.Operator, predicate.Right)));
                        continue;
                    }
                    if (leftOut && !rightOut && !RefersTo(predicate.Left, inner.LocalAliases))
                    {
                        lifted.Add(new KeyValuePair<string, KeyValuePair<string, string>>(predicate.Right, new KeyValuePair<string, string>(predicate.Operator, predicate.Left)));
                        continue;
                    }
                }
                kept.Add(predicate);
            }

            string sql;
            if (lifted.Count == 0)
            {
                sql = inner.ToSql(columns);
            }
            else
            {
                var allColumns = new List<KeyValuePair<string, string>>(columns);
                var saved = new { inner.Where, inner.GroupBy, inner.OrderBy, inner.Limit, inner.Offset };
                inner.Where = kept;
                if (inner.IsGrouped)
                    inner.GroupBy = inner.GroupBy.Concat(lifted.Select(l => l.Key)).ToList();
                int n = 0;
                foreach (var l in lifted)
                {
                    n++;
                    var hidden = "__h" + n.ToString(CultureInfo.InvariantCulture);
                    allColumns.Add(new KeyValuePair<string, string>(hidden, l.Key));
                    outer.Where.Add(SqlPredicate.Equality(qualifiedAlias + "." + QuoteIdentifier(hidden), l.Value.Value, l.Value.Key));
                }
                if (inner.Limit != null || inner.Offset != null)
                {
                    var window = "ROW_NUMBER() OVER (PARTITION BY " + string.Join(", ", lifted.Select(l => l.Key))
                        + (inner.OrderBy != null && inner.OrderBy.Count > 0 ? " ORDER BY " + string.Join(", ", inner.OrderBy) : "") + ")";
                    allColumns.Add(new KeyValuePair<string, string>("__rn", window));
                    var rn = qualifiedAlias + ".`__rn`";
                    if (inner.Offset != null)
                        outer.Where.Add(SqlPredicate.Of("(" + rn + " > " + inner.Offset + ")"));
                    if (inner.Limit != null)
                        outer.Where.Add(SqlPredicate.Of("(" + rn + " <= " + (inner.Offset != null ? "(" + inner.Offset + " + " + inner.Limit + ")" : inner.Limit) + ")"));
                    outer.OrderBy = new List<string> { rn + " ASC" };
                    inner.Limit = null;
                    inner.Offset = null;
                    inner.OrderBy = null;
                }
                sql = inner.ToSql(allColumns);
                inner.Where = saved.Where;
                inner.GroupBy = saved.GroupBy;
                inner.OrderBy = saved.OrderBy;
                inner.Limit = saved.Limit;
                inner.Offset = saved.Offset;
            }
            if (RefersOutside(sql, new HashSet<string>()))
                throw new NotSupportedException("This query needs a derived table that refers to the enclosing query (a correlated subquery "
                    + "whose correlation is not an equality, or sits in its projection), which MariaDB does not allow.");
            outer.From = "(" + sql + ") AS " + qualifiedAlias;
            return outer;
        }

        private void AddConjuncts(SqlStatement statement, DbExpression predicate)
        {
            var and = predicate as DbAndExpression;
            if (and != null)
            {
                AddConjuncts(statement, and.Left);
                AddConjuncts(statement, and.Right);
                return;
            }
            var comparison = predicate as DbComparisonExpression;
            if (comparison != null && comparison.ExpressionKind == DbExpressionKind.Equals)
            {
                statement.Where.Add(SqlPredicate.Equality(Scalar(comparison.Left), Scalar(comparison.Right)));
                return;
            }
            var or = predicate as DbOrExpression;
            if (or != null)
            {
                // EF's null compensation: "X OR (1 = 0)" is X; "(a = b) OR (a IS NULL AND b IS NULL)" is a <=> b.
                if (IsFalse(or.Right))
                {
                    AddConjuncts(statement, or.Left);
                    return;
                }
                if (IsFalse(or.Left))
                {
                    AddConjuncts(statement, or.Right);
                    return;
                }
                var equals = or.Left as DbComparisonExpression;
                var bothNull = or.Right as DbAndExpression;
                if (equals != null && equals.ExpressionKind == DbExpressionKind.Equals && bothNull != null
                    && bothNull.Left is DbIsNullExpression && bothNull.Right is DbIsNullExpression)
                {
                    var a = Scalar(equals.Left);
                    var b = Scalar(equals.Right);
                    var n1 = Scalar(((DbIsNullExpression)bothNull.Left).Argument);
                    var n2 = Scalar(((DbIsNullExpression)bothNull.Right).Argument);
                    if ((n1 == a && n2 == b) || (n1 == b && n2 == a))
                    {
                        statement.Where.Add(SqlPredicate.Equality(a, b, "<=>"));
                        return;
                    }
                }
            }
            statement.Where.Add(SqlPredicate.Of(Scalar(predicate)));
        }

        private static bool IsFalse(DbExpression expression)
        {
            var constant = expression as DbConstantExpression;
            if (constant != null)
                return constant.Value is bool && !(bool)constant.Value;
            var comparison = expression as DbComparisonExpression;
            if (comparison != null && comparison.ExpressionKind == DbExpressionKind.Equals)
            {
                var l = comparison.Left as DbConstantExpression;
                var r = comparison.Right as DbConstantExpression;
                return l != null && r != null && l.Value != null && r.Value != null && !l.Value.Equals(r.Value);
            }
            return false;
        }

        private static readonly Regex AliasReference = new Regex(@"`(t\d+)`\.", RegexOptions.Compiled);
        private static readonly Regex AliasDefinition = new Regex(@" AS `(t\d+)`", RegexOptions.Compiled);

        /// <summary>Aliases a piece of SQL refers to that are neither local nor defined inside it.</summary>
        private static bool RefersOutside(string sql, HashSet<string> locals)
        {
            var defined = new HashSet<string>();
            foreach (Match m in AliasDefinition.Matches(sql))
                defined.Add(m.Groups[1].Value);
            foreach (Match m in AliasReference.Matches(sql))
            {
                var alias = m.Groups[1].Value;
                if (!locals.Contains(alias) && !defined.Contains(alias))
                    return true;
            }
            return false;
        }

        private static bool RefersTo(string sql, HashSet<string> aliases)
        {
            foreach (Match m in AliasReference.Matches(sql))
                if (aliases.Contains(m.Groups[1].Value))
                    return true;
            return false;
        }

        private SqlStatement Relational(DbExpression expression)
        {
            var result = expression.Accept(this);
            var statement = result as SqlStatement;
            if (statement == null)
                throw new NotSupportedException("A collection was expected, not '" + expression.ExpressionKind + "'.");
            return statement;
        }

        private SqlValue Value(DbExpression expression)
        {
            var result = expression.Accept(this);
            var value = result as SqlValue;
            if (value == null)
                throw new NotSupportedException("A value was expected, not the collection of '" + expression.ExpressionKind + "'.");
            return value;
        }

        private string Scalar(DbExpression expression)
        {
            var value = Value(expression);
            if (value.IsRecord)
                throw new NotSupportedException("A scalar was expected, not a record (" + expression.ExpressionKind + ").");
            return value.Sql;
        }

        private void Bind(string name, SqlValue value)
        {
            _variables[name] = value;
        }

        /// <summary>
        /// A statement whose FROM can be joined with others: only FROM and WHERE are set. The caller
        /// puts its WHERE conjuncts in the joined statement's WHERE or in the join's ON clause.
        /// </summary>
        private SqlStatement Joinable(SqlStatement statement, bool nullable = false)
        {
            if (statement.From == null || statement.IsGrouped || statement.Limit != null || statement.Offset != null || statement.Distinct)
                statement = Wrap(statement);
            else if (nullable && !IsPlainColumns(statement))
                statement = Wrap(statement); // computed columns must turn NULL with an unmatched row
            if (statement.OrderBy != null)
                statement.TieBreakers.AddRange(statement.OrderBy);
            statement.OrderBy = null;
            return statement;
        }

        private static readonly Regex PlainColumn = new Regex(@"^`(t\d+)`\.`[^`]*`$", RegexOptions.Compiled);

        /// <summary>True when every column of the row is a column of the statement's own tables.</summary>
        private static bool IsPlainColumns(SqlStatement statement)
        {
            var leaves = new List<KeyValuePair<string, string>>();
            statement.Row.Leaves("X", leaves);
            foreach (var leaf in leaves)
            {
                var m = PlainColumn.Match(leaf.Value);
                if (!m.Success || !statement.LocalAliases.Contains(m.Groups[1].Value))
                    return false;
            }
            return true;
        }

        private static string WithConditions(string condition, List<SqlPredicate> more)
        {
            if (more.Count == 0)
                return condition;
            return condition + " AND " + string.Join(" AND ", more.Select(m => m.Sql));
        }

        private static SqlStatement Joined(string from, SqlValue row, params SqlStatement[] parts)
        {
            var statement = new SqlStatement { From = from, FromIsJoin = true, Row = row };
            statement.UniqueKey = parts.All(p => p.UniqueKey != null) ? parts.SelectMany(p => p.UniqueKey).ToList() : null;
            foreach (var part in parts)
            {
                statement.LocalAliases.UnionWith(part.LocalAliases);
                statement.TieBreakers.AddRange(part.TieBreakers);
            }
            return statement;
        }

        private static string Parenthesize(SqlStatement statement)
        {
            return statement.FromIsJoin ? "(" + statement.From + ")" : statement.From;
        }

        /// <summary>A number literal alone in GROUP BY / ORDER BY would be read as a column position.</summary>
        private static bool IsBareLiteral(string sql)
        {
            if (sql.Length == 0)
                return false;
            if (sql[0] == '@')
                return true;
            double d;
            return double.TryParse(sql, NumberStyles.Float, CultureInfo.InvariantCulture, out d) || sql == "NULL";
        }

        private string AddParameter(object value, PrimitiveTypeKind kind)
        {
            _parameterCount++;
            var name = "@gp" + _parameterCount.ToString(CultureInfo.InvariantCulture);
            var parameter = new MySqlParameter();
            parameter.ParameterName = name;
            parameter.DbType = MySqlProviderServices.GetDbType(kind);
            parameter.Value = value == null ? DBNull.Value : MySqlProviderServices.ToStoreValue(value);
            _parameters.Add(parameter);
            return name;
        }

        private static PrimitiveTypeKind KindOf(TypeUsage type)
        {
            var primitive = type.EdmType as PrimitiveType;
            if (primitive == null)
                throw new NotSupportedException("A primitive type was expected, not '" + type.EdmType.FullName + "'.");
            return primitive.PrimitiveTypeKind;
        }

        private static bool IsIntegerKind(PrimitiveTypeKind kind)
        {
            return kind == PrimitiveTypeKind.Byte || kind == PrimitiveTypeKind.SByte || kind == PrimitiveTypeKind.Int16
                || kind == PrimitiveTypeKind.Int32 || kind == PrimitiveTypeKind.Int64;
        }

        // ----------------------------------------------------------------- relational nodes

        public override object Visit(DbScanExpression expression)
        {
            var set = expression.Target;
            var alias = NewAlias();
            string from;
            var definingQuery = GetMetadataString(set, "DefiningQuery");
            if (!string.IsNullOrEmpty(definingQuery))
            {
                from = "(" + definingQuery.Trim() + ") AS " + QuoteIdentifier(alias);
            }
            else
            {
                var table = GetMetadataString(set, "Table");
                if (string.IsNullOrEmpty(table))
                    table = set.Name;
                from = QuoteIdentifier(table) + " AS " + QuoteIdentifier(alias);
            }
            var row = SqlValue.Record();
            foreach (var member in set.ElementType.Members)
            {
                var property = member as EdmProperty;
                if (property == null)
                    continue;
                row.Add(property.Name, SqlValue.Scalar(QuoteIdentifier(alias) + "." + QuoteIdentifier(property.Name)));
            }
            var statement = new SqlStatement { From = from, Row = row };
            statement.LocalAliases.Add(alias);
            statement.UniqueKey = set.ElementType.KeyMembers.Select(k => QuoteIdentifier(alias) + "." + QuoteIdentifier(k.Name)).ToList();
            return statement;
        }

        internal static string GetMetadataString(MetadataItem item, string name)
        {
            MetadataProperty property;
            if (item.MetadataProperties.TryGetValue(name, false, out property) && property.Value != null)
                return property.Value as string;
            return null;
        }

        public override object Visit(DbFilterExpression expression)
        {
            var statement = Relational(expression.Input.Expression);
            if (statement.IsGrouped || statement.Limit != null || statement.Offset != null || statement.Distinct)
                statement = Wrap(statement);
            Bind(expression.Input.VariableName, statement.Row);
            AddConjuncts(statement, expression.Predicate);
            return statement;
        }

        public override object Visit(DbProjectExpression expression)
        {
            var statement = Relational(expression.Input.Expression);
            if (statement.Distinct)
                statement = Wrap(statement);
            Bind(expression.Input.VariableName, statement.Row);
            statement.Row = Value(expression.Projection);
            return statement;
        }

        private List<string> SortKeys(IList<DbSortClause> keys)
        {
            var result = new List<string>();
            foreach (var key in keys)
            {
                var sql = Scalar(key.Expression);
                if (IsBareLiteral(sql))
                    continue; // ordering by a constant changes nothing
                result.Add(sql + (key.Ascending ? " ASC" : " DESC"));
            }
            return result;
        }

        private static List<string> WithTieBreakers(List<string> keys, SqlStatement statement)
        {
            foreach (var t in statement.TieBreakers)
                if (!keys.Contains(t))
                    keys.Add(t);
            return keys;
        }

        public override object Visit(DbSortExpression expression)
        {
            var statement = Relational(expression.Input.Expression);
            if (statement.Limit != null || statement.Offset != null || statement.Distinct)
                statement = Wrap(statement);
            Bind(expression.Input.VariableName, statement.Row);
            statement.OrderBy = WithTieBreakers(SortKeys(expression.SortOrder), statement);
            return statement;
        }

        public override object Visit(DbSkipExpression expression)
        {
            var statement = Relational(expression.Input.Expression);
            if (statement.Limit != null || statement.Offset != null || statement.Distinct)
                statement = Wrap(statement);
            Bind(expression.Input.VariableName, statement.Row);
            statement.OrderBy = WithTieBreakers(SortKeys(expression.SortOrder), statement);
            statement.Offset = Scalar(expression.Count);
            return statement;
        }

        public override object Visit(DbLimitExpression expression)
        {
            var statement = Relational(expression.Argument);
            if (statement.Limit != null)
                statement = Wrap(statement);
            statement.Limit = Scalar(expression.Limit);
            if (statement.Limit == "1" || statement.Limit == "0")
                statement.SingleRow = true;
            return statement;
        }

        public override object Visit(DbDistinctExpression expression)
        {
            var statement = Relational(expression.Argument);
            if (statement.Limit != null || statement.Offset != null || statement.Distinct)
                statement = Wrap(statement);
            statement.OrderBy = null;
            statement.TieBreakers.Clear();
            statement.UniqueKey = null;
            statement.Distinct = true;
            return statement;
        }

        public override object Visit(DbGroupByExpression expression)
        {
            var statement = Relational(expression.Input.Expression);
            if (statement.IsGrouped || statement.Limit != null || statement.Offset != null || statement.Distinct)
                statement = Wrap(statement);
            statement.OrderBy = null;
            statement.TieBreakers.Clear();
            Bind(expression.Input.VariableName, statement.Row);
            Bind(expression.Input.GroupVariableName, statement.Row);

            var rowType = (RowType)((CollectionType)expression.ResultType.EdmType).TypeUsage.EdmType;
            var row = SqlValue.Record();
            var groupBy = new List<string>();
            int i = 0;
            foreach (var key in expression.Keys)
            {
                var sql = Scalar(key);
                groupBy.Add(IsBareLiteral(sql) ? "CONCAT(" + sql + ")" : sql);
                row.Add(rowType.Properties[i].Name, SqlValue.Scalar(sql));
                i++;
            }
            foreach (var aggregate in expression.Aggregates)
            {
                row.Add(rowType.Properties[i].Name, SqlValue.Scalar(Aggregate(aggregate)));
                i++;
            }
            statement.GroupBy = groupBy;
            statement.UniqueKey = groupBy.Count > 0 ? new List<string>(groupBy) : new List<string>();
            statement.Row = row;
            if (groupBy.Count == 0)
                statement.SingleRow = true;
            return statement;
        }

        private string Aggregate(DbAggregate aggregate)
        {
            var functionAggregate = aggregate as DbFunctionAggregate;
            if (functionAggregate == null)
                throw new NotSupportedException("Only function aggregates are supported (" + aggregate.GetType().Name + ").");
            var name = functionAggregate.Function.Name.ToUpperInvariant();
            string sqlName;
            switch (name)
            {
                case "COUNT":
                case "BIGCOUNT":
                case "COUNT_BIG":
                    sqlName = "COUNT";
                    break;
                case "SUM": sqlName = "SUM"; break;
                case "AVG": sqlName = "AVG"; break;
                case "MIN": sqlName = "MIN"; break;
                case "MAX": sqlName = "MAX"; break;
                case "STDEV": sqlName = "STDDEV_SAMP"; break;
                case "STDEVP": sqlName = "STDDEV_POP"; break;
                case "VAR": sqlName = "VAR_SAMP"; break;
                case "VARP": sqlName = "VAR_POP"; break;
                default: sqlName = name; break;
            }
            var args = functionAggregate.Arguments.Select(Scalar).ToList();
            var argument = args.Count == 0 ? "*" : string.Join(", ", args);
            if (sqlName == "COUNT" && !functionAggregate.Distinct && IsBareLiteral(argument))
                argument = "*";
            return sqlName + "(" + (functionAggregate.Distinct ? "DISTINCT " : "") + argument + ")";
        }

        public override object Visit(DbJoinExpression expression)
        {
            bool full = expression.ExpressionKind == DbExpressionKind.FullOuterJoin;
            var left = Joinable(Relational(expression.Left.Expression), full);
            var right = Joinable(Relational(expression.Right.Expression), full || expression.ExpressionKind == DbExpressionKind.LeftOuterJoin);
            Bind(expression.Left.VariableName, left.Row);
            Bind(expression.Right.VariableName, right.Row);
            var condition = Scalar(expression.JoinCondition);

            if (expression.ExpressionKind == DbExpressionKind.FullOuterJoin)
                return FullOuterJoin(expression, left, right, condition);

            bool leftJoin = expression.ExpressionKind == DbExpressionKind.LeftOuterJoin;
            var row = SqlValue.Record();
            row.Add(expression.Left.VariableName, left.Row);
            row.Add(expression.Right.VariableName, right.Row);
            var statement = Joined(left.From + (leftJoin ? " LEFT OUTER JOIN " : " INNER JOIN ") + Parenthesize(right)
                + " ON " + WithConditions(condition, right.Where), row, left, right);
            statement.Where.AddRange(left.Where);
            return statement;
        }

        /// <summary>MariaDB has no FULL OUTER JOIN: a LEFT JOIN, plus the right rows nothing matched.</summary>
        private SqlStatement FullOuterJoin(DbJoinExpression expression, SqlStatement left, SqlStatement right, string condition)
        {
            var row = SqlValue.Record();
            row.Add(expression.Left.VariableName, left.Row);
            row.Add(expression.Right.VariableName, right.Row);
            var columns = Columns(row);
            if (left.Where.Count > 0 || right.Where.Count > 0)
            {
                left = Wrap(left);
                right = Wrap(right);
                if (left.Where.Count > 0 || right.Where.Count > 0)
                    throw new NotSupportedException("A FULL OUTER JOIN of correlated inputs has no MariaDB translation.");
            }

            var first = new SqlStatement
            {
                From = left.From + " LEFT OUTER JOIN " + Parenthesize(right) + " ON " + condition,
                Row = row,
            };
            // Second half: right rows without a match; the left columns are NULL.
            var leftLeaves = new List<KeyValuePair<string, string>>();
            left.Row.Leaves("X", leftLeaves);
            var nullLeft = left.Row.Rebuild(leftLeaves.Select(l => "NULL").ToList().GetEnumerator());
            var row2 = SqlValue.Record();
            row2.Add(expression.Left.VariableName, nullLeft);
            row2.Add(expression.Right.VariableName, right.Row);
            var columns2 = Columns(row2);
            var second = new SqlStatement
            {
                From = right.From,
                FromIsJoin = right.FromIsJoin,
                Row = row2,
            };
            second.LocalAliases = right.LocalAliases;
            second.Where.Add(SqlPredicate.Of("NOT EXISTS (SELECT 1 FROM " + left.From + " WHERE " + condition + ")"));
            // The NOT EXISTS re-uses the left aliases in a subquery; give the union a fresh alias.
            var alias = NewAlias();
            var sql = first.ToSql(columns) + "\nUNION ALL\n" + second.ToSql(columns2);
            var names = columns.Select(c => QuoteIdentifier(alias) + "." + QuoteIdentifier(c.Key)).ToList();
            var result = new SqlStatement
            {
                From = "(" + sql + ") AS " + QuoteIdentifier(alias),
                Row = row.Rebuild(names.GetEnumerator()),
            };
            result.LocalAliases.Add(alias);
            return result;
        }

        public override object Visit(DbCrossJoinExpression expression)
        {
            var row = SqlValue.Record();
            var from = new StringBuilder();
            var parts = new List<SqlStatement>();
            foreach (var input in expression.Inputs)
            {
                var statement = Joinable(Relational(input.Expression));
                Bind(input.VariableName, statement.Row);
                if (from.Length > 0)
                    from.Append(" CROSS JOIN ");
                from.Append(from.Length > 0 ? Parenthesize(statement) : statement.From);
                row.Add(input.VariableName, statement.Row);
                parts.Add(statement);
            }
            var result = Joined(from.ToString(), row, parts.ToArray());
            foreach (var part in parts)
                result.Where.AddRange(part.Where);
            return result;
        }

        public override object Visit(DbApplyExpression expression)
        {
            bool outer = expression.ExpressionKind == DbExpressionKind.OuterApply;
            var left = Joinable(Relational(expression.Input.Expression));
            Bind(expression.Input.VariableName, left.Row);
            var applied = expression.Apply.Expression;
            var row = SqlValue.Record();
            row.Add(expression.Input.VariableName, left.Row);

            // 1. Not correlated: a plain join.
            if (!FreeVariables.References(applied, expression.Input.VariableName))
            {
                var right = Joinable(Relational(applied), outer);
                row.Add(expression.Apply.VariableName, right.Row);
                var joined = Joined(left.From + (outer ? " LEFT OUTER JOIN " : " INNER JOIN ") + Parenthesize(right)
                    + " ON " + WithConditions("1 = 1", right.Where), row, left, right);
                joined.Where.AddRange(left.Where);
                return joined;
            }

            var applyStatement = Relational(applied);

            // 2. A correlated input giving at most one row: one scalar subquery per column.
            if (applyStatement.SingleRow)
            {
                var subqueries = PerColumnSubqueries(applyStatement);
                row.Add(expression.Apply.VariableName, applyStatement.Row.Rebuild(subqueries.GetEnumerator()));
                var statement = new SqlStatement { From = left.From, FromIsJoin = left.FromIsJoin, Row = row, UniqueKey = left.UniqueKey };
                statement.LocalAliases.UnionWith(left.LocalAliases);
                statement.TieBreakers.AddRange(left.TieBreakers);
                statement.Where.AddRange(left.Where);
                if (!outer && !(applyStatement.IsGrouped && applyStatement.GroupBy.Count == 0))
                    statement.Where.Add(SqlPredicate.Of("EXISTS (" + applyStatement.ToSql(new List<KeyValuePair<string, string>>()) + ")"));
                return statement;
            }

            // 3. Otherwise a join whose ON clause holds the correlation (lifted out of derived tables).
            {
                var right = Joinable(applyStatement, outer);
                row.Add(expression.Apply.VariableName, right.Row);
                var joined = Joined(left.From + (outer ? " LEFT OUTER JOIN " : " INNER JOIN ") + Parenthesize(right)
                    + " ON " + WithConditions("1 = 1", right.Where), row, left, right);
                joined.Where.AddRange(left.Where);
                return joined;
            }
        }

        private SqlStatement SetOperation(DbBinaryExpression expression, string keyword)
        {
            var left = Relational(expression.Left);
            var right = Relational(expression.Right);
            var leftColumns = Columns(left.Row);
            var rightColumns = Columns(right.Row);
            var alias = NewAlias();
            var leftSql = left.ToSql(leftColumns);
            var rightSql = right.ToSql(rightColumns);
            if (left.NeedsParenthesesInSetOperation)
                leftSql = "(" + leftSql + ")";
            if (right.NeedsParenthesesInSetOperation)
                rightSql = "(" + rightSql + ")";
            var names = leftColumns.Select(c => QuoteIdentifier(alias) + "." + QuoteIdentifier(c.Key)).ToList();
            var result = new SqlStatement
            {
                From = "(" + leftSql + "\n" + keyword + "\n" + rightSql + ") AS " + QuoteIdentifier(alias),
                Row = left.Row.Rebuild(names.GetEnumerator()),
            };
            result.LocalAliases.Add(alias);
            return result;
        }

        public override object Visit(DbUnionAllExpression expression)
        {
            return SetOperation(expression, "UNION ALL");
        }

        public override object Visit(DbIntersectExpression expression)
        {
            return SetOperation(expression, "INTERSECT");
        }

        public override object Visit(DbExceptExpression expression)
        {
            return SetOperation(expression, "EXCEPT");
        }

        public override object Visit(DbNewInstanceExpression expression)
        {
            if (expression.ResultType.EdmType is CollectionType)
            {
                // A collection of constants: a union of one-row selects.
                if (expression.Arguments.Count == 0)
                {
                    var elementType = ((CollectionType)expression.ResultType.EdmType).TypeUsage;
                    var emptyRow = NullValue(elementType);
                    var empty = new SqlStatement { Row = emptyRow };
                    empty.Where.Add(SqlPredicate.Of("1 = 0"));
                    return Wrap(empty);
                }
                var parts = new List<string>();
                List<KeyValuePair<string, string>> firstColumns = null;
                SqlValue firstRow = null;
                foreach (var argument in expression.Arguments)
                {
                    var value = Value(argument);
                    var columns = Columns(value);
                    if (firstColumns == null)
                    {
                        firstColumns = columns;
                        firstRow = value;
                    }
                    parts.Add(new SqlStatement { Row = value }.ToSql(columns));
                }
                var alias = NewAlias();
                var names = firstColumns.Select(c => QuoteIdentifier(alias) + "." + QuoteIdentifier(c.Key)).ToList();
                var result = new SqlStatement
                {
                    From = "(" + string.Join("\nUNION ALL\n", parts) + ") AS " + QuoteIdentifier(alias),
                    Row = firstRow.Rebuild(names.GetEnumerator()),
                    SingleRow = expression.Arguments.Count == 1,
                };
                result.LocalAliases.Add(alias);
                return result;
            }

            var structural = expression.ResultType.EdmType as StructuralType;
            if (structural == null)
                throw new NotSupportedException("NewInstance of '" + expression.ResultType.EdmType.FullName + "' is not supported.");
            var row = SqlValue.Record();
            int i = 0;
            foreach (var member in structural.Members)
            {
                if (member is NavigationProperty)
                    continue;
                row.Add(member.Name, Value(expression.Arguments[i]));
                i++;
            }
            return row;
        }

        private static SqlValue NullValue(TypeUsage type)
        {
            var structural = type.EdmType as StructuralType;
            if (structural == null)
                return SqlValue.Scalar("NULL");
            var row = SqlValue.Record();
            foreach (var member in structural.Members)
                if (!(member is NavigationProperty))
                    row.Add(member.Name, NullValue(member.TypeUsage));
            return row;
        }

        // ----------------------------------------------------------------- subqueries as values

        /// <summary>
        /// One scalar subquery per column of a statement giving at most one row. When a LIMIT picks
        /// that row, the row's key (or, when unknown, every selected column) is added to the ORDER BY
        /// so that all the subqueries pick the same row.
        /// </summary>
        private static List<string> PerColumnSubqueries(SqlStatement statement)
        {
            var leaves = new List<KeyValuePair<string, string>>();
            statement.Row.Leaves("X", leaves);
            var savedOrder = statement.OrderBy;
            if (leaves.Count > 1 && (statement.Limit != null || statement.Offset != null))
            {
                var order = new List<string>(statement.OrderBy ?? new List<string>());
                var tieBreakers = statement.UniqueKey ?? leaves.Select(l => l.Value).ToList();
                foreach (var tieBreaker in tieBreakers)
                {
                    if (IsBareLiteral(tieBreaker) || tieBreaker == "NULL")
                        continue;
                    if (!order.Contains(tieBreaker + " ASC") && !order.Contains(tieBreaker + " DESC"))
                        order.Add(tieBreaker + " ASC");
                }
                statement.OrderBy = order;
            }
            var subqueries = new List<string>();
            foreach (var leaf in leaves)
            {
                var column = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>(null, leaf.Value) };
                subqueries.Add("(" + statement.ToSql(column) + ")");
            }
            statement.OrderBy = savedOrder;
            return subqueries;
        }

        public override object Visit(DbElementExpression expression)
        {
            var statement = Relational(expression.Argument);
            var subqueries = PerColumnSubqueries(statement);
            var value = statement.Row.Rebuild(subqueries.GetEnumerator());
            if (!(expression.ResultType.EdmType is StructuralType) && value.IsRecord)
            {
                // A scalar element of a one-column row.
                if (subqueries.Count != 1)
                    throw new NotSupportedException("The element of a row of " + subqueries.Count + " columns was taken as a scalar.");
                return SqlValue.Scalar(subqueries[0]);
            }
            return value;
        }

        public override object Visit(DbIsEmptyExpression expression)
        {
            var statement = Relational(expression.Argument);
            return SqlValue.Scalar("(NOT EXISTS (" + statement.ToSql(new List<KeyValuePair<string, string>>()) + "))");
        }

        public override object Visit(DbQuantifierExpression expression)
        {
            var statement = Relational(expression.Input.Expression);
            if (statement.IsGrouped || statement.Limit != null || statement.Offset != null || statement.Distinct)
                statement = Wrap(statement);
            Bind(expression.Input.VariableName, statement.Row);
            var predicate = Scalar(expression.Predicate);
            if (expression.ExpressionKind == DbExpressionKind.Any)
            {
                statement.Where.Add(SqlPredicate.Of(predicate));
                return SqlValue.Scalar("(EXISTS (" + statement.ToSql(new List<KeyValuePair<string, string>>()) + "))");
            }
            statement.Where.Add(SqlPredicate.Of("NOT COALESCE(" + predicate + ", 0)"));
            return SqlValue.Scalar("(NOT EXISTS (" + statement.ToSql(new List<KeyValuePair<string, string>>()) + "))");
        }

        // ----------------------------------------------------------------- scalar nodes

        public override object Visit(DbVariableReferenceExpression expression)
        {
            SqlValue value;
            if (!_variables.TryGetValue(expression.VariableName, out value))
                throw new InvalidOperationException("The variable '" + expression.VariableName + "' is not bound.");
            return value;
        }

        public override object Visit(DbPropertyExpression expression)
        {
            var instance = Value(expression.Instance);
            return instance.Member(expression.Property.Name);
        }

        public override object Visit(DbParameterReferenceExpression expression)
        {
            return SqlValue.Scalar("@" + expression.ParameterName);
        }

        public override object Visit(DbConstantExpression expression)
        {
            if (ParameterizeConstants)
            {
                _parameterCount++;
                var name = "@p" + _parameterCount.ToString(CultureInfo.InvariantCulture);
                _parameters.Add(MySqlProviderServices.CreateParameter(name, expression.ResultType, ParameterDirection.Input, expression.Value));
                return SqlValue.Scalar(name);
            }
            return SqlValue.Scalar(Literal(expression.Value, KindOf(expression.ResultType)));
        }

        /// <summary>Modification commands take every constant as a parameter.</summary>
        internal bool ParameterizeConstants;

        internal void BindVariable(string name, SqlValue value)
        {
            Bind(name, value);
        }

        internal string ScalarOf(DbExpression expression)
        {
            return Scalar(expression);
        }

        private string Literal(object value, PrimitiveTypeKind kind)
        {
            if (value == null)
                return "NULL";
            switch (kind)
            {
                case PrimitiveTypeKind.Boolean:
                    return (bool)value ? "1" : "0";
                case PrimitiveTypeKind.Byte:
                case PrimitiveTypeKind.SByte:
                case PrimitiveTypeKind.Int16:
                case PrimitiveTypeKind.Int32:
                case PrimitiveTypeKind.Int64:
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
                case PrimitiveTypeKind.Decimal:
                    return ((decimal)value).ToString(CultureInfo.InvariantCulture);
                case PrimitiveTypeKind.Double:
                case PrimitiveTypeKind.Single:
                    {
                        var d = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                        if (double.IsNaN(d) || double.IsInfinity(d))
                            return AddParameter(value, kind);
                        var text = d.ToString("R", CultureInfo.InvariantCulture);
                        return text.IndexOfAny(new[] { 'E', 'e' }) >= 0 ? text : text + "E0";
                    }
                case PrimitiveTypeKind.DateTime:
                    return "CAST('" + ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture) + "' AS DATETIME(6))";
                case PrimitiveTypeKind.DateTimeOffset:
                    return "CAST('" + ((DateTimeOffset)value).UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture) + "' AS DATETIME(6))";
                case PrimitiveTypeKind.Time:
                    {
                        var ts = (TimeSpan)value;
                        return "CAST('" + (ts < TimeSpan.Zero ? "-" : "") + ((long)Math.Abs(ts.TotalHours)).ToString(CultureInfo.InvariantCulture)
                            + ts.ToString(@"\:mm\:ss\.ffffff", CultureInfo.InvariantCulture) + "' AS TIME(6))";
                    }
                case PrimitiveTypeKind.Guid:
                    return "'" + ((Guid)value).ToString("D") + "'";
                case PrimitiveTypeKind.Binary:
                    {
                        var bytes = (byte[])value;
                        var sb = new StringBuilder("X'");
                        foreach (var b in bytes)
                            sb.Append(b.ToString("X2", CultureInfo.InvariantCulture));
                        sb.Append("'");
                        return sb.ToString();
                    }
                default:
                    return AddParameter(value, kind);
            }
        }

        public override object Visit(DbNullExpression expression)
        {
            return SqlValue.Scalar("NULL");
        }

        public override object Visit(DbComparisonExpression expression)
        {
            string op;
            switch (expression.ExpressionKind)
            {
                case DbExpressionKind.Equals: op = " = "; break;
                case DbExpressionKind.NotEquals: op = " <> "; break;
                case DbExpressionKind.LessThan: op = " < "; break;
                case DbExpressionKind.LessThanOrEquals: op = " <= "; break;
                case DbExpressionKind.GreaterThan: op = " > "; break;
                case DbExpressionKind.GreaterThanOrEquals: op = " >= "; break;
                default: throw new NotSupportedException(expression.ExpressionKind.ToString());
            }
            return SqlValue.Scalar("(" + Scalar(expression.Left) + op + Scalar(expression.Right) + ")");
        }

        public override object Visit(DbArithmeticExpression expression)
        {
            var args = expression.Arguments;
            switch (expression.ExpressionKind)
            {
                case DbExpressionKind.UnaryMinus:
                    return SqlValue.Scalar("(-" + Scalar(args[0]) + ")");
                case DbExpressionKind.Plus:
                    return SqlValue.Scalar("(" + Scalar(args[0]) + " + " + Scalar(args[1]) + ")");
                case DbExpressionKind.Minus:
                    return SqlValue.Scalar("(" + Scalar(args[0]) + " - " + Scalar(args[1]) + ")");
                case DbExpressionKind.Multiply:
                    return SqlValue.Scalar("(" + Scalar(args[0]) + " * " + Scalar(args[1]) + ")");
                case DbExpressionKind.Divide:
                    return SqlValue.Scalar("(" + Scalar(args[0]) + (IsIntegerKind(KindOf(expression.ResultType)) ? " DIV " : " / ") + Scalar(args[1]) + ")");
                case DbExpressionKind.Modulo:
                    return SqlValue.Scalar("(" + Scalar(args[0]) + " % " + Scalar(args[1]) + ")");
                default:
                    throw new NotSupportedException(expression.ExpressionKind.ToString());
            }
        }

        public override object Visit(DbAndExpression expression)
        {
            return SqlValue.Scalar("(" + Scalar(expression.Left) + " AND " + Scalar(expression.Right) + ")");
        }

        public override object Visit(DbOrExpression expression)
        {
            return SqlValue.Scalar("(" + Scalar(expression.Left) + " OR " + Scalar(expression.Right) + ")");
        }

        public override object Visit(DbNotExpression expression)
        {
            return SqlValue.Scalar("(NOT " + Scalar(expression.Argument) + ")");
        }

        public override object Visit(DbIsNullExpression expression)
        {
            var value = Value(expression.Argument);
            if (value.IsRecord)
            {
                var leaves = new List<KeyValuePair<string, string>>();
                value.Leaves("X", leaves);
                return SqlValue.Scalar("(" + string.Join(" AND ", leaves.Select(l => l.Value + " IS NULL")) + ")");
            }
            return SqlValue.Scalar("(" + value.Sql + " IS NULL)");
        }

        public override object Visit(DbLikeExpression expression)
        {
            var sql = "(" + Scalar(expression.Argument) + " LIKE " + Scalar(expression.Pattern);
            if (expression.Escape != null && expression.Escape.ExpressionKind != DbExpressionKind.Null)
                sql += " ESCAPE " + Scalar(expression.Escape);
            return SqlValue.Scalar(sql + ")");
        }

        public override object Visit(DbInExpression expression)
        {
            if (expression.List.Count == 0)
                return SqlValue.Scalar("(1 = 0)");
            return SqlValue.Scalar("(" + Scalar(expression.Item) + " IN (" + string.Join(", ", expression.List.Select(Scalar)) + "))");
        }

        public override object Visit(DbCaseExpression expression)
        {
            var sb = new StringBuilder("(CASE");
            for (int i = 0; i < expression.When.Count; i++)
            {
                sb.Append(" WHEN ").Append(Scalar(expression.When[i]));
                sb.Append(" THEN ").Append(Scalar(expression.Then[i]));
            }
            if (expression.Else != null)
                sb.Append(" ELSE ").Append(Scalar(expression.Else));
            sb.Append(" END)");
            return SqlValue.Scalar(sb.ToString());
        }

        public override object Visit(DbCastExpression expression)
        {
            var argument = Scalar(expression.Argument);
            var type = expression.ResultType;
            switch (KindOf(type))
            {
                case PrimitiveTypeKind.Boolean:
                    return SqlValue.Scalar("(" + argument + " <> 0)");
                case PrimitiveTypeKind.Byte:
                    return SqlValue.Scalar("CAST(" + argument + " AS UNSIGNED)");
                case PrimitiveTypeKind.SByte:
                case PrimitiveTypeKind.Int16:
                case PrimitiveTypeKind.Int32:
                case PrimitiveTypeKind.Int64:
                    return SqlValue.Scalar("CAST(" + argument + " AS SIGNED)");
                case PrimitiveTypeKind.Single:
                case PrimitiveTypeKind.Double:
                    return SqlValue.Scalar("CAST(" + argument + " AS DOUBLE)");
                case PrimitiveTypeKind.Decimal:
                    {
                        int precision, scale;
                        if (!MySqlProviderManifest.TryGetInt(type, "Precision", out precision)) precision = 65;
                        if (!MySqlProviderManifest.TryGetInt(type, "Scale", out scale)) scale = 30;
                        return SqlValue.Scalar("CAST(" + argument + " AS DECIMAL(" + precision.ToString(CultureInfo.InvariantCulture) + ", " + scale.ToString(CultureInfo.InvariantCulture) + "))");
                    }
                case PrimitiveTypeKind.String:
                case PrimitiveTypeKind.Guid:
                    return SqlValue.Scalar("CAST(" + argument + " AS CHAR)");
                case PrimitiveTypeKind.DateTime:
                case PrimitiveTypeKind.DateTimeOffset:
                    return SqlValue.Scalar("CAST(" + argument + " AS DATETIME(6))");
                case PrimitiveTypeKind.Time:
                    return SqlValue.Scalar("CAST(" + argument + " AS TIME(6))");
                case PrimitiveTypeKind.Binary:
                    return SqlValue.Scalar("CAST(" + argument + " AS BINARY)");
                default:
                    return SqlValue.Scalar(argument);
            }
        }

        public override object Visit(DbFunctionExpression expression)
        {
            var function = expression.Function;
            var args = expression.Arguments.Select(Scalar).ToList();
            if (function.NamespaceName == "Edm")
                return SqlValue.Scalar(CanonicalFunctions.Translate(function.Name, args, expression));

            if (!string.IsNullOrEmpty(function.CommandTextAttribute))
                throw new NotSupportedException("Functions defined by command text cannot be composed ('" + function.Name + "').");
            var name = string.IsNullOrEmpty(function.StoreFunctionNameAttribute) ? function.Name : function.StoreFunctionNameAttribute;
            if (function.NiladicFunctionAttribute)
                return SqlValue.Scalar(name);
            if (function.BuiltInAttribute)
                return SqlValue.Scalar(name + "(" + string.Join(", ", args) + ")");
            return SqlValue.Scalar(QuoteIdentifier(name) + "(" + string.Join(", ", args) + ")");
        }

        // ----------------------------------------------------------------- not in store trees

        public override object Visit(DbExpression expression)
        {
            throw new NotSupportedException("The expression kind '" + expression.ExpressionKind + "' is not supported by the MySQL provider.");
        }

        public override object Visit(DbLambdaExpression expression) { return Visit((DbExpression)expression); }
        public override object Visit(DbDerefExpression expression) { return Visit((DbExpression)expression); }
        public override object Visit(DbEntityRefExpression expression) { return Visit((DbExpression)expression); }
        public override object Visit(DbRefKeyExpression expression) { return Visit((DbExpression)expression); }
        public override object Visit(DbIsOfExpression expression) { return Visit((DbExpression)expression); }
        public override object Visit(DbOfTypeExpression expression) { return Visit((DbExpression)expression); }
        public override object Visit(DbRefExpression expression) { return Visit((DbExpression)expression); }
        public override object Visit(DbRelationshipNavigationExpression expression) { return Visit((DbExpression)expression); }
        public override object Visit(DbTreatExpression expression) { return Visit((DbExpression)expression); }
    }

    /// <summary>Finds whether an expression refers to a variable bound outside it.</summary>
    internal sealed class FreeVariables : BasicExpressionVisitor
    {
        private readonly string _name;
        private bool _found;

        private FreeVariables(string name)
        {
            _name = name;
        }

        public static bool References(DbExpression expression, string variableName)
        {
            var visitor = new FreeVariables(variableName);
            expression.Accept(visitor);
            return visitor._found;
        }

        public override void Visit(DbVariableReferenceExpression expression)
        {
            if (expression.VariableName == _name)
                _found = true;
        }
    }
}

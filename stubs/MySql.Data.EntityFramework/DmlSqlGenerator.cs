// Stand-in for MySql.Data.EntityFramework: INSERT/UPDATE/DELETE SQL for EF6 modification command
// trees on MariaDB (own code, written for this project; not the package's source).
using System;
using System.Collections.Generic;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;
using System.Linq;
using System.Text;
using MySql.Data.MySqlClient;

namespace MySql.Data.EntityFramework
{
    /// <summary>
    /// Writes the modification commands. Values are parameters. Store-generated values are read
    /// back in the same command: after an INSERT the row is selected by its LAST_INSERT_ID()
    /// key, after an UPDATE by the key values of the predicate (when a row was changed).
    /// </summary>
    internal static class DmlSqlGenerator
    {
        public static string GenerateInsert(DbInsertCommandTree tree, List<MySqlParameter> parameters)
        {
            var table = TableOf(tree.Target);
            var generator = NewGenerator(tree.Target, parameters);
            var sb = new StringBuilder();
            sb.Append("INSERT INTO ").Append(SqlGenerator.QuoteIdentifier(table.Name)).Append(" (");
            var values = new List<string>();
            var setValues = new Dictionary<string, string>();
            bool first = true;
            foreach (DbSetClause clause in tree.SetClauses)
            {
                var column = ColumnName(clause.Property);
                var value = generator.ScalarOf(clause.Value);
                setValues[column] = value;
                if (!first)
                    sb.Append(", ");
                sb.Append(SqlGenerator.QuoteIdentifier(column));
                values.Add(value);
                first = false;
            }
            sb.Append(") VALUES (").Append(string.Join(", ", values)).Append(")");

            if (tree.Returning != null)
            {
                sb.Append(";\n");
                var keyConditions = new List<string>();
                bool identityUsed = false;
                foreach (var key in table.ElementType.KeyMembers)
                {
                    string value;
                    if (setValues.TryGetValue(key.Name, out value))
                    {
                        keyConditions.Add(SqlGenerator.QuoteIdentifier(key.Name) + " = " + value);
                    }
                    else
                    {
                        if (identityUsed)
                            throw new NotSupportedException("The table '" + table.Name + "' has more than one store-generated key; MariaDB reports only one LAST_INSERT_ID().");
                        identityUsed = true;
                        keyConditions.Add(SqlGenerator.QuoteIdentifier(key.Name) + " = LAST_INSERT_ID()");
                    }
                }
                AppendReturning(sb, generator, tree.Returning, table, keyConditions, false);
            }
            return sb.ToString();
        }

        public static string GenerateUpdate(DbUpdateCommandTree tree, List<MySqlParameter> parameters)
        {
            var table = TableOf(tree.Target);
            var generator = NewGenerator(tree.Target, parameters);
            var sb = new StringBuilder();
            sb.Append("UPDATE ").Append(SqlGenerator.QuoteIdentifier(table.Name)).Append(" SET ");
            bool first = true;
            foreach (DbSetClause clause in tree.SetClauses)
            {
                if (!first)
                    sb.Append(", ");
                sb.Append(SqlGenerator.QuoteIdentifier(ColumnName(clause.Property))).Append(" = ").Append(generator.ScalarOf(clause.Value));
                first = false;
            }
            if (first)
            {
                // Nothing to set (only a concurrency check): a no-op assignment still reports the row.
                var key = SqlGenerator.QuoteIdentifier(table.ElementType.KeyMembers.First().Name);
                sb.Append(key).Append(" = ").Append(key);
            }
            sb.Append("\nWHERE ").Append(generator.ScalarOf(tree.Predicate));

            if (tree.Returning != null)
            {
                sb.Append(";\n");
                var keyValues = new Dictionary<string, string>();
                CollectKeyValues(tree.Predicate, generator, keyValues);
                var keyConditions = new List<string>();
                foreach (var key in table.ElementType.KeyMembers)
                {
                    string value;
                    if (!keyValues.TryGetValue(key.Name, out value))
                        throw new NotSupportedException("The update of '" + table.Name + "' does not name its key column '" + key.Name + "'.");
                    keyConditions.Add(SqlGenerator.QuoteIdentifier(key.Name) + " = " + value);
                }
                AppendReturning(sb, generator, tree.Returning, table, keyConditions, true);
            }
            return sb.ToString();
        }

        public static string GenerateDelete(DbDeleteCommandTree tree, List<MySqlParameter> parameters)
        {
            var table = TableOf(tree.Target);
            var generator = NewGenerator(tree.Target, parameters);
            return "DELETE FROM " + SqlGenerator.QuoteIdentifier(table.Name) + "\nWHERE " + generator.ScalarOf(tree.Predicate);
        }

        private static void AppendReturning(StringBuilder sb, SqlGenerator generator, DbExpression returning, TableInfo table,
            List<string> keyConditions, bool onlyWhenChanged)
        {
            var value = generator.Visit((DbNewInstanceExpression)returning) as SqlValue;
            var leaves = new List<KeyValuePair<string, string>>();
            value.Leaves("X", leaves);
            sb.Append("SELECT ");
            sb.Append(string.Join(", ", leaves.Select(l => l.Value + " AS " + SqlGenerator.QuoteIdentifier(l.Key))));
            sb.Append("\nFROM ").Append(SqlGenerator.QuoteIdentifier(table.Name));
            sb.Append("\nWHERE ");
            if (onlyWhenChanged)
                sb.Append("ROW_COUNT() > 0 AND ");
            sb.Append(string.Join(" AND ", keyConditions));
        }

        private static void CollectKeyValues(DbExpression predicate, SqlGenerator generator, Dictionary<string, string> into)
        {
            var and = predicate as DbAndExpression;
            if (and != null)
            {
                CollectKeyValues(and.Left, generator, into);
                CollectKeyValues(and.Right, generator, into);
                return;
            }
            var comparison = predicate as DbComparisonExpression;
            if (comparison != null && comparison.ExpressionKind == DbExpressionKind.Equals)
            {
                var property = comparison.Left as DbPropertyExpression;
                var other = comparison.Right;
                if (property == null)
                {
                    property = comparison.Right as DbPropertyExpression;
                    other = comparison.Left;
                }
                if (property != null && (other is DbConstantExpression || other is DbParameterReferenceExpression))
                    into[ColumnName(property)] = generator.ScalarOf(other);
            }
        }

        private sealed class TableInfo
        {
            public string Name;
            public EntityTypeBase ElementType;
        }

        private static TableInfo TableOf(DbExpressionBinding target)
        {
            var scan = (DbScanExpression)target.Expression;
            var set = scan.Target;
            var table = SqlGenerator.GetMetadataString(set, "Table");
            if (string.IsNullOrEmpty(table))
                table = set.Name;
            return new TableInfo { Name = table, ElementType = set.ElementType };
        }

        private static SqlGenerator NewGenerator(DbExpressionBinding target, List<MySqlParameter> parameters)
        {
            var generator = new SqlGenerator(parameters);
            generator.ParameterizeConstants = true;
            var set = ((DbScanExpression)target.Expression).Target;
            var row = SqlValue.Record();
            foreach (var member in set.ElementType.Members)
            {
                if (member is EdmProperty)
                    row.Add(member.Name, SqlValue.Scalar(SqlGenerator.QuoteIdentifier(member.Name)));
            }
            generator.BindVariable(target.VariableName, row);
            return generator;
        }

        private static string ColumnName(DbExpression property)
        {
            var p = property as DbPropertyExpression;
            if (p == null)
                throw new NotSupportedException("A set clause must name a column.");
            return p.Property.Name;
        }
    }
}

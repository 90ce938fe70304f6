// Stand-in for the Z.Dapper.Plus package (its Z.BulkOperations options), written for this project:
// only the options the project's code sets.
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Z.Dapper.Plus;

namespace Z.BulkOperations
{
    /// <summary>Options of bulk actions that name no column.</summary>
    public class BulkOperation : IBulkOptions
    {
        /// <summary>An insert skips a row whose key is already in the table.</summary>
        public bool InsertIfNotExists { get; set; }

        /// <summary>Rows per batch of a merge. Kept; this stand-in writes row by row.</summary>
        public int MergeStreamingCompleteAddBatchSize { get; set; }

        internal bool ExcludeDefaults { get; set; }

        /// <summary>Updates leave out the columns whose value is the default of their type (null, 0, false).</summary>
        public void ExcludeDefaultColumns()
        {
            ExcludeDefaults = true;
        }

        internal virtual void CopyTo(BulkSettings s)
        {
            if (InsertIfNotExists) s.InsertIfNotExists = true;
            if (ExcludeDefaults) s.ExcludeDefaults = true;
        }

        void IBulkOptions.CopyTo(BulkSettings s)
        {
            CopyTo(s);
        }
    }

    /// <summary>Options of a bulk action on rows of class T, set through UseBulkOptions or an action's options argument.</summary>
    public class BulkOperation<T> : BulkOperation
    {
        /// <summary>Columns that identify a row for this action, instead of the mapped key.</summary>
        public Expression<Func<T, object>> ColumnPrimaryKeyExpression { get; set; }

        /// <summary>The only columns written (besides the key and the identity).</summary>
        public Expression<Func<T, object>> ColumnInputExpression { get; set; }

        /// <summary>Columns a merge leaves as they are when it updates an existing row.</summary>
        public Expression<Func<T, object>> IgnoreOnMergeUpdateExpression { get; set; }

        /// <summary>A merge updates an existing row only when one of these columns differs.</summary>
        public Expression<Func<T, object>> MergeMatchedAndOneNotConditionExpression { get; set; }

        internal override void CopyTo(BulkSettings s)
        {
            base.CopyTo(s);
            if (ColumnPrimaryKeyExpression != null) s.PrimaryKeys = ExpressionNames.Of(ColumnPrimaryKeyExpression);
            if (ColumnInputExpression != null) s.ColumnInput = ExpressionNames.Of(ColumnInputExpression);
            if (IgnoreOnMergeUpdateExpression != null) s.IgnoreOnMergeUpdate = ExpressionNames.Of(IgnoreOnMergeUpdateExpression);
            if (MergeMatchedAndOneNotConditionExpression != null) s.MergeMatchedAndOneNot = ExpressionNames.Of(MergeMatchedAndOneNotConditionExpression);
        }
    }
}

namespace Z.Dapper.Plus
{
    /// <summary>The options of one action once the mapping's, the context's and the call's options are applied.</summary>
    internal class BulkSettings
    {
        public List<string> PrimaryKeys;
        public List<string> ColumnInput;
        public List<string> IgnoreOnMergeUpdate;
        public List<string> MergeMatchedAndOneNot;
        public bool InsertIfNotExists;
        public bool ExcludeDefaults;

        /// <summary>Lays other's options over these.</summary>
        public void Apply(BulkSettings other)
        {
            if (other == null) return;
            if (other.PrimaryKeys != null) PrimaryKeys = other.PrimaryKeys;
            if (other.ColumnInput != null) ColumnInput = other.ColumnInput;
            if (other.IgnoreOnMergeUpdate != null) IgnoreOnMergeUpdate = other.IgnoreOnMergeUpdate;
            if (other.MergeMatchedAndOneNot != null) MergeMatchedAndOneNot = other.MergeMatchedAndOneNot;
            InsertIfNotExists |= other.InsertIfNotExists;
            ExcludeDefaults |= other.ExcludeDefaults;
        }
    }

    internal interface IBulkOptions
    {
        void CopyTo(BulkSettings settings);
    }

    internal static class ExpressionNames
    {
        /// <summary>The property names an expression such as x => x.Id or x => new { x.A, x.B } names.</summary>
        public static List<string> Of(LambdaExpression e)
        {
            var names = new List<string>();
            Collect(e.Body, names);
            if (names.Count == 0) throw new ArgumentException("The expression names no property: " + e);
            return names;
        }

        private static void Collect(Expression e, List<string> names)
        {
            switch (e)
            {
                case UnaryExpression u when u.NodeType == ExpressionType.Convert || u.NodeType == ExpressionType.ConvertChecked:
                    Collect(u.Operand, names);
                    break;
                case MemberExpression m when m.Expression is ParameterExpression:
                    names.Add(m.Member.Name);
                    break;
                case NewExpression n when n.Members != null:
                    // new { x.A, B = ... }: the members' names
                    foreach (var m in n.Members) names.Add(m.Name);
                    break;
                case NewExpression n:
                    foreach (var a in n.Arguments) Collect(a, names);
                    break;
                case NewArrayExpression na:
                    foreach (var a in na.Expressions) Collect(a, names);
                    break;
            }
        }
    }
}

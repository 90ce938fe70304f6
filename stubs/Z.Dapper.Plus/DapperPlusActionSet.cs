// Stand-in for the Z.Dapper.Plus package, written for this project: only what the project's code calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Z.Dapper.Plus
{
    /// <summary>
    /// The rows an action has just written, to chain more actions on. Each step runs when it is called,
    /// after the steps before it, so identities set by them can be read.
    /// - AlsoBulkX(selectors): writes what the selectors pick from these same rows (or the given list);
    ///   the chain stays on these rows. A selector that answers an anonymous object of the row's own
    ///   properties (x => new { x.A }) names columns instead: these rows are written, those columns only.
    /// - ThenBulkX(selector): writes what the selector picks from these rows (from each row, or from the
    ///   whole list when the selector takes the list) and goes on from the picked rows.
    /// - ThenForEach: runs code on each row. BulkX: a new action on the same connection.
    /// Selectors may return one row, a list, or lists of lists; nulls are skipped and a row picked
    /// through several parents is written once.
    /// </summary>
    public class DapperPlusActionSet<T>
    {
        internal readonly DapperPlusContext Context;
        internal readonly DapperPlusActionKind Kind;
        internal readonly List<T> Items;

        internal DapperPlusActionSet(DapperPlusContext context, DapperPlusActionKind kind, List<T> items)
        {
            Context = context;
            Kind = kind;
            Items = items;
        }

        internal DapperPlusActionSet<T> Also(DapperPlusActionKind kind, Func<T, object>[] selectors)
        {
            foreach (var selector in selectors)
            {
                var picked = new List<object>();
                foreach (var item in Items)
                {
                    if (item != null) picked.Add(selector(item));
                }
                // x => new { x.A, x.B } names columns of these same rows: the action writes only those.
                var columns = BulkEngine.ColumnsNamed(typeof(T), picked);
                if (columns != null) BulkEngine.Execute(Context, kind, BulkEngine.Flatten(Items), new BulkSettings { ColumnInput = columns });
                else BulkEngine.Execute(Context, kind, BulkEngine.Flatten(picked), null);
            }
            return this;
        }

        private DapperPlusActionSet<T> AlsoOfList(DapperPlusActionKind kind, Func<List<T>, object>[] selectors)
        {
            foreach (var selector in selectors)
            {
                BulkEngine.Execute(Context, kind, BulkEngine.Flatten(new[] { selector(Items) }), null);
            }
            return this;
        }

        private DapperPlusActionSet<T> AlsoAs<TItem>(DapperPlusActionKind kind, Func<TItem, object>[] selectors)
        {
            foreach (var selector in selectors)
            {
                var picked = new List<object>();
                foreach (var item in Items)
                {
                    if (item != null) picked.Add(selector((TItem)(object)item));
                }
                BulkEngine.Execute(Context, kind, BulkEngine.Flatten(picked), null);
            }
            return this;
        }

        private DapperPlusActionSet<T> AlsoItems<TEntity>(DapperPlusActionKind kind, IEnumerable<TEntity> items)
        {
            BulkEngine.Execute(Context, kind, BulkEngine.Flatten(items), null);
            return this;
        }

        private DapperPlusActionSet<TEntity> ThenMany<TEntity>(DapperPlusActionKind kind, Func<T, IEnumerable<TEntity>>[] selectors)
        {
            var picked = new List<TEntity>();
            foreach (var selector in selectors)
            {
                foreach (var item in Items)
                {
                    if (item == null) continue;
                    var children = selector(item);
                    if (children != null) picked.AddRange(children);
                }
            }
            return ThenRun(kind, picked);
        }

        private DapperPlusActionSet<TEntity> ThenOne<TEntity>(DapperPlusActionKind kind, Func<T, TEntity>[] selectors)
        {
            var picked = new List<TEntity>();
            foreach (var selector in selectors)
            {
                foreach (var item in Items)
                {
                    if (item != null) picked.Add(selector(item));
                }
            }
            return ThenRun(kind, picked);
        }

        private DapperPlusActionSet<TEntity> ThenManyOfList<TEntity>(DapperPlusActionKind kind, Func<List<T>, IEnumerable<TEntity>>[] selectors)
        {
            var picked = new List<TEntity>();
            foreach (var selector in selectors)
            {
                var children = selector(Items);
                if (children != null) picked.AddRange(children);
            }
            return ThenRun(kind, picked);
        }

        private DapperPlusActionSet<TEntity> ThenOneOfList<TEntity>(DapperPlusActionKind kind, Func<List<T>, TEntity>[] selectors)
        {
            var picked = new List<TEntity>();
            foreach (var selector in selectors) picked.Add(selector(Items));
            return ThenRun(kind, picked);
        }

        private DapperPlusActionSet<TEntity> ThenRun<TEntity>(DapperPlusActionKind kind, List<TEntity> picked)
        {
            var distinct = BulkEngine.Distinct(picked);
            BulkEngine.Execute(Context, kind, BulkEngine.Flatten(distinct), null);
            return new DapperPlusActionSet<TEntity>(Context, kind, distinct);
        }

        /// <summary>Runs the action on each row of this step.</summary>
        public DapperPlusActionSet<T> ThenForEach(Action<T> action)
        {
            foreach (var item in Items)
            {
                if (item != null) action(item);
            }
            return this;
        }

        // ---- Insert ----

        [OverloadResolutionPriority(1)]
        public DapperPlusActionSet<T> AlsoBulkInsert(params Func<T, object>[] selectors)
        {
            return Also(DapperPlusActionKind.Insert, selectors);
        }

        public DapperPlusActionSet<T> AlsoBulkInsert(params Func<List<T>, object>[] selectors)
        {
            return AlsoOfList(DapperPlusActionKind.Insert, selectors);
        }

        public DapperPlusActionSet<T> AlsoBulkInsert<TItem>(params Func<TItem, object>[] selectors)
        {
            return AlsoAs(DapperPlusActionKind.Insert, selectors);
        }

        public DapperPlusActionSet<T> AlsoBulkInsert<TEntity>(IEnumerable<TEntity> items)
        {
            return AlsoItems(DapperPlusActionKind.Insert, items);
        }

        [OverloadResolutionPriority(3)]
        public DapperPlusActionSet<TEntity> ThenBulkInsert<TEntity>(params Func<T, IEnumerable<TEntity>>[] selectors)
        {
            return ThenMany(DapperPlusActionKind.Insert, selectors);
        }

        [OverloadResolutionPriority(2)]
        public DapperPlusActionSet<TEntity> ThenBulkInsert<TEntity>(params Func<T, TEntity>[] selectors)
        {
            return ThenOne(DapperPlusActionKind.Insert, selectors);
        }

        [OverloadResolutionPriority(1)]
        public DapperPlusActionSet<TEntity> ThenBulkInsert<TEntity>(params Func<List<T>, IEnumerable<TEntity>>[] selectors)
        {
            return ThenManyOfList(DapperPlusActionKind.Insert, selectors);
        }

        public DapperPlusActionSet<TEntity> ThenBulkInsert<TEntity>(params Func<List<T>, TEntity>[] selectors)
        {
            return ThenOneOfList(DapperPlusActionKind.Insert, selectors);
        }

        /// <summary>A new action on the same connection and transaction.</summary>
        public DapperPlusActionSet<TEntity> BulkInsert<TEntity>(TEntity item, params Func<TEntity, object>[] selectors)
        {
            return Context.BulkInsert(item, selectors);
        }

        /// <summary>A new action on the same connection and transaction.</summary>
        [OverloadResolutionPriority(1)]
        public DapperPlusActionSet<TEntity> BulkInsert<TEntity>(IEnumerable<TEntity> items, params Func<TEntity, object>[] selectors)
        {
            return Context.BulkInsert(items, selectors);
        }

        // ---- Update ----

        [OverloadResolutionPriority(1)]
        public DapperPlusActionSet<T> AlsoBulkUpdate(params Func<T, object>[] selectors)
        {
            return Also(DapperPlusActionKind.Update, selectors);
        }

        public DapperPlusActionSet<T> AlsoBulkUpdate(params Func<List<T>, object>[] selectors)
        {
            return AlsoOfList(DapperPlusActionKind.Update, selectors);
        }

        public DapperPlusActionSet<T> AlsoBulkUpdate<TItem>(params Func<TItem, object>[] selectors)
        {
            return AlsoAs(DapperPlusActionKind.Update, selectors);
        }

        public DapperPlusActionSet<T> AlsoBulkUpdate<TEntity>(IEnumerable<TEntity> items)
        {
            return AlsoItems(DapperPlusActionKind.Update, items);
        }

        [OverloadResolutionPriority(3)]
        public DapperPlusActionSet<TEntity> ThenBulkUpdate<TEntity>(params Func<T, IEnumerable<TEntity>>[] selectors)
        {
            return ThenMany(DapperPlusActionKind.Update, selectors);
        }

        [OverloadResolutionPriority(2)]
        public DapperPlusActionSet<TEntity> ThenBulkUpdate<TEntity>(params Func<T, TEntity>[] selectors)
        {
            return ThenOne(DapperPlusActionKind.Update, selectors);
        }

        [OverloadResolutionPriority(1)]
        public DapperPlusActionSet<TEntity> ThenBulkUpdate<TEntity>(params Func<List<T>, IEnumerable<TEntity>>[] selectors)
        {
            return ThenManyOfList(DapperPlusActionKind.Update, selectors);
        }

        public DapperPlusActionSet<TEntity> ThenBulkUpdate<TEntity>(params Func<List<T>, TEntity>[] selectors)
        {
            return ThenOneOfList(DapperPlusActionKind.Update, selectors);
        }

        /// <summary>A new action on the same connection and transaction.</summary>
        public DapperPlusActionSet<TEntity> BulkUpdate<TEntity>(TEntity item, params Func<TEntity, object>[] selectors)
        {
            return Context.BulkUpdate(item, selectors);
        }

        /// <summary>A new action on the same connection and transaction.</summary>
        [OverloadResolutionPriority(1)]
        public DapperPlusActionSet<TEntity> BulkUpdate<TEntity>(IEnumerable<TEntity> items, params Func<TEntity, object>[] selectors)
        {
            return Context.BulkUpdate(items, selectors);
        }

        // ---- Merge ----

        [OverloadResolutionPriority(1)]
        public DapperPlusActionSet<T> AlsoBulkMerge(params Func<T, object>[] selectors)
        {
            return Also(DapperPlusActionKind.Merge, selectors);
        }

        public DapperPlusActionSet<T> AlsoBulkMerge(params Func<List<T>, object>[] selectors)
        {
            return AlsoOfList(DapperPlusActionKind.Merge, selectors);
        }

        public DapperPlusActionSet<T> AlsoBulkMerge<TItem>(params Func<TItem, object>[] selectors)
        {
            return AlsoAs(DapperPlusActionKind.Merge, selectors);
        }

        public DapperPlusActionSet<T> AlsoBulkMerge<TEntity>(IEnumerable<TEntity> items)
        {
            return AlsoItems(DapperPlusActionKind.Merge, items);
        }

        [OverloadResolutionPriority(3)]
        public DapperPlusActionSet<TEntity> ThenBulkMerge<TEntity>(params Func<T, IEnumerable<TEntity>>[] selectors)
        {
            return ThenMany(DapperPlusActionKind.Merge, selectors);
        }

        [OverloadResolutionPriority(2)]
        public DapperPlusActionSet<TEntity> ThenBulkMerge<TEntity>(params Func<T, TEntity>[] selectors)
        {
            return ThenOne(DapperPlusActionKind.Merge, selectors);
        }

        [OverloadResolutionPriority(1)]
        public DapperPlusActionSet<TEntity> ThenBulkMerge<TEntity>(params Func<List<T>, IEnumerable<TEntity>>[] selectors)
        {
            return ThenManyOfList(DapperPlusActionKind.Merge, selectors);
        }

        public DapperPlusActionSet<TEntity> ThenBulkMerge<TEntity>(params Func<List<T>, TEntity>[] selectors)
        {
            return ThenOneOfList(DapperPlusActionKind.Merge, selectors);
        }

        /// <summary>A new action on the same connection and transaction.</summary>
        public DapperPlusActionSet<TEntity> BulkMerge<TEntity>(TEntity item, params Func<TEntity, object>[] selectors)
        {
            return Context.BulkMerge(item, selectors);
        }

        /// <summary>A new action on the same connection and transaction.</summary>
        [OverloadResolutionPriority(1)]
        public DapperPlusActionSet<TEntity> BulkMerge<TEntity>(IEnumerable<TEntity> items, params Func<TEntity, object>[] selectors)
        {
            return Context.BulkMerge(items, selectors);
        }
    }
}

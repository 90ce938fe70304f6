/*
 * Recomputes stored stock counts for the items and locations named in the input, at four levels:
 * warehouse, zone, bin, and whole item for one company. For each level it sums the Qty of in-stock
 * serial rows straight from a_item_serial and loads each existing summary with its latest log row.
 * It then sets the summary count and either overwrites today's log row or adds a new one that
 * carries forward the previous log's date and count. New summaries are created only when there is
 * stock to record. All reads and the four parent-then-log bulk merges run under one static lock
 * and one transaction scope, and any failure is logged rather than thrown.
 */
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Transactions;
using Z.Dapper.Plus;

namespace Cyrivel.Core.V2.Helpers
{
    public partial class InventoryHelper
    {
        /// <summary>
        /// Static, so every caller in this process shares it; it serializes whole UpdateSummary2
        /// runs here but has no effect on other processes writing the same tables.
        /// </summary>
        private static readonly object SummaryLock = new object();

        /// <summary>
        /// Each input entry must carry an ItemMasterId and a Bin with ZoneId, BinId and
        /// a_zone.WarehouseId set, because every grouping and query parameter reads them; a missing
        /// Bin or zone becomes an exception that the catch below logs. compId scopes only the
        /// item-level summary. Repeated entries for the same item and bin do no harm, since every
        /// level groups before it writes.
        /// </summary>
        public static void UpdateSummary2(IEnumerable<SummaryModel> summaries, int compId)
        {
            // An empty input returns before any lock, connection or transaction is taken. A null
            // input throws from ToList here, outside the try, so it reaches the caller instead of
            // the log.
            if (summaries.ToList().Count == 0)
            {
                return;
            }
            // Created before the try so the catch can still use it.
            var logger = new LogHelper();
            // The catch covers everything from taking the lock to committing, so no exception from
            // the reads or merges leaves this method.
            try
            {
                // The scope is Serializable, so the reads below hold shared gap locks until the merges: two
                // calls at once (a putaway's bins left and bins filled) would deadlock on their inserts.
                lock (SummaryLock)
                using (var cn = new CyrivelDataEntities().Database.Connection)
                {
                    // Leaving this block without a call to Complete rolls back everything written
                    // inside it, so a failure partway through the four merges leaves no level
                    // half-updated.
                    using (var txn = new TransactionScope())
                    {
                        // Dapper Plus writes go through the same connection as the reads below,
                        // inside the same transaction scope.
                        using (var context = new DapperPlusContext(cn))
                        {
                            // Taken once, so every log row in this run is matched and dated to the
                            // same day even if the run crosses midnight; UpdatedDate and
                            // CreatedDate use DateTime.Now and keep the time of day.
                            var cur_date = DateTime.Today;

                            // All four mappings follow one pattern: the summary table, its
                            // identity column, the log collection kept out of the column mapping,
                            // and a hook that runs after the summary rows are written.
                            context.Entity<a_warehouse_summary>()
                                .Table("a_warehouse_summary")
                                .Identity(x => x.WarehouseSummaryId)
                                .Ignore(x => x.a_warehouse_summary_log)
                                .AfterAction((DapperPlusActionKind ActionType, a_warehouse_summary x) =>
                                {
                                    // After an insert or merge the summary holds its database id,
                                    // and copying that id onto each attached log row gives the
                                    // logs their parent key before AlsoBulkMerge writes them. A
                                    // brand-new summary's log has no parent id until this runs.
                                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                    {
                                        // ToList copies only the references, so the id is set on
                                        // the same log objects that the merge writes.
                                        x.a_warehouse_summary_log.ToList().ForEach(s => s.WarehouseSummaryId = x.WarehouseSummaryId);
                                    }
                                });

                            // Same mapping as the warehouse level, for zone summaries keyed by
                            // ZoneSummaryId.
                            context.Entity<a_zone_summary>()
                                .Table("a_zone_summary")
                                .Identity(x => x.ZoneSummaryId)
                                .Ignore(x => x.a_zone_summary_log)
                                .AfterAction((DapperPlusActionKind ActionType, a_zone_summary x) =>
                                {
                                    // Passes the inserted or merged ZoneSummaryId down to the
                                    // zone's log rows.
                                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                    {
                                        x.a_zone_summary_log.ToList().ForEach(s => s.ZoneSummaryId = x.ZoneSummaryId);
                                    }
                                });

                            // Same mapping for bin summaries keyed by BinSummaryId.
                            context.Entity<a_bin_summary>()
                                .Table("a_bin_summary")
                                .Identity(x => x.BinSummaryId)
                                .Ignore(x => x.a_bin_summary_log)
                                .AfterAction((DapperPlusActionKind ActionType, a_bin_summary x) =>
                                {
                                    // Passes the inserted or merged BinSummaryId down to the bin's
                                    // log rows.
                                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                    {
                                        x.a_bin_summary_log.ToList().ForEach(s => s.BinSummaryId = x.BinSummaryId);
                                    }
                                });

                            // Same mapping for the company-wide item summaries keyed by
                            // ItemMasterSummaryId.
                            context.Entity<a_item_master_summary>()
                                .Table("a_item_master_summary")
                                .Identity(x => x.ItemMasterSummaryId)
                                .Ignore(x => x.a_item_master_summary_log)
                                .AfterAction((DapperPlusActionKind ActionType, a_item_master_summary x) =>
                                {
                                    // Passes the inserted or merged ItemMasterSummaryId down to
                                    // the item's log rows.
                                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                    {
                                        x.a_item_master_summary_log.ToList().ForEach(s => s.ItemMasterSummaryId = x.ItemMasterSummaryId);
                                    }
                                });

                            // Only summaries that are to be written go into these lists; a list
                            // left empty makes its merge below be skipped.
                            var warehouse_summaries = new List<a_warehouse_summary>();
                            var zone_summaries = new List<a_zone_summary>();
                            var bin_summaries = new List<a_bin_summary>();
                            var item_master_summaries = new List<a_item_master_summary>();
                            // One entry per item and zone, and the group's first Bin is read only
                            // for its ZoneId. For example, item 7 in bin 1 and bin 2, both in zone
                            // 3, gives a single entry for item 7 and zone 3.
                            var zone_groups = summaries.GroupBy(x => new { x.ItemMasterId, x.Bin.ZoneId }).Select(f => new SummaryModel { ItemMasterId = f.FirstOrDefault().ItemMasterId, Bin = f.FirstOrDefault().Bin }).ToList();
                            // One entry per item and warehouse, reached through the first row's
                            // Bin.a_zone.
                            var warehouse_groups = summaries.GroupBy(x => new { x.ItemMasterId, x.Bin.a_zone.WarehouseId }).Select(f => new SummaryModel { ItemMasterId = f.FirstOrDefault().ItemMasterId, Bin = f.FirstOrDefault().Bin }).ToList();
                            // One entry per item with no Bin, which is enough because the
                            // item-level loop reads only ItemMasterId.
                            var item_groups = summaries.GroupBy(x => new { x.ItemMasterId }).Select(f => new SummaryModel { ItemMasterId = f.FirstOrDefault().ItemMasterId }).ToList();
                            // The active base unit of measure for each item becomes ItemUomId on
                            // new summaries; an item without one falls back to ItemUomId 1
                            // wherever a summary is created.
                            var itemMasteruoms = cn.Query<a_item_uom>($"select * from a_item_uom where ItemMasterId in @ItemMasterIds && IsBase && IsActive", new { ItemMasterIds = summaries.Select(x => x.ItemMasterId) }).ToList();

                            // All four serial queries share this stock filter: a serial row counts
                            // only if it is active and received and has not been issued, disposed
                            // of, written off, sold or flagged as a pallet.
                            var query = "select ItemMasterId, Qty ";
                            query += "from a_item_serial ";
                            query += "where ItemMasterId in @ItemMasterIds ";
                            query += "and IsActive and IsReceived and not IsIssued ";
                            query += "and not IsDisposed and not IsWriteOff and not IsSold and not IsPallet";

                            // Totals in-stock Qty per item across every bin, then tags each total
                            // with compId so the item loop can match on company; the SQL itself
                            // has no company filter. For example, rows with Qty 5 and 3 for item 7
                            // give TotalQty 8.
                            var item_serials = cn.Query<InventorySummaryModel>(query, new { ItemMasterIds = summaries.Select(x => x.ItemMasterId) }).ToList()
                                .GroupBy(x => new { x.ItemMasterId }).Select(grp => new InventorySummaryModel
                                {
                                    ItemMasterId = grp.FirstOrDefault().ItemMasterId,
                                    TotalQty = grp.Sum(d => d.Qty),
                                    CompanyId = compId
                                }).ToList();

                            // Same stock filter, joined from bin to zone to reach each serial's
                            // warehouse.
                            query = "select a.ItemMasterId, a.Qty, c.WarehouseId ";
                            query += "from a_item_serial a ";
                            query += "inner join a_bin b on a.BinId = b.BinId ";
                            query += "inner join a_zone c on b.ZoneId = c.ZoneId ";
                            query += "where a.ItemMasterId in @ItemMasterIds and c.WarehouseId in @WarehouseIds ";
                            query += "and a.IsActive and IsReceived and not IsIssued ";
                            query += "and not IsDisposed and not IsWriteOff and not IsSold and not IsPallet";

                            // The IN lists allow every input item with every input warehouse, so
                            // totals may come back for pairs that were never requested. The
                            // warehouse loop looks up only exact item and warehouse pairs, so
                            // those extra totals go unused. Totals are summed per warehouse and
                            // item.
                            var item_serials_wsh = cn.Query<InventorySummaryModel>(query, new { ItemMasterIds = summaries.Select(x => x.ItemMasterId), WarehouseIds = summaries.Select(x => x.Bin.a_zone.WarehouseId) }).ToList()
                                .GroupBy(x => new { x.WarehouseId, x.ItemMasterId }).Select(grp => new InventorySummaryModel
                                {
                                    TotalQty = grp.Sum(d => d.Qty),
                                    ItemMasterId = grp.FirstOrDefault().ItemMasterId,
                                    WarehouseId = grp.FirstOrDefault().WarehouseId
                                }).ToList();

                            // The zone level needs only the bin join, because the bin row holds
                            // ZoneId.
                            query = "select a.ItemMasterId, a.Qty, b.ZoneId ";
                            query += "from a_item_serial a ";
                            query += "inner join a_bin b on a.BinId = b.BinId ";
                            query += "where a.ItemMasterId in @ItemMasterIds and b.ZoneId in @ZoneIds ";
                            query += "and a.IsActive and IsReceived and not IsIssued ";
                            query += "and not IsDisposed and not IsWriteOff and not IsSold and not IsPallet";

                            // Summed per zone and item; as at the warehouse level, pairs outside
                            // the input can come back but are never looked up.
                            var item_serials_zon = cn.Query<InventorySummaryModel>(query, new { ItemMasterIds = summaries.Select(x => x.ItemMasterId), ZoneIds = summaries.Select(x => x.Bin.ZoneId) }).ToList()
                                .GroupBy(x => new { x.ZoneId, x.ItemMasterId }).Select(grp => new InventorySummaryModel
                                {
                                    TotalQty = grp.Sum(d => d.Qty),
                                    ItemMasterId = grp.FirstOrDefault().ItemMasterId,
                                    ZoneId = grp.FirstOrDefault().ZoneId
                                }).ToList();

                            // The bin level needs no join, because each serial row holds its
                            // BinId.
                            query = "select ItemMasterId, Qty, BinId ";
                            query += "from a_item_serial ";
                            query += "where ItemMasterId in @ItemMasterIds and BinId in @BinIds ";
                            query += "and IsActive and IsReceived and not IsIssued ";
                            query += "and not IsDisposed and not IsWriteOff and not IsSold and not IsPallet";

                            // Summed per bin and item, matched by the bin loop on both keys.
                            var item_serials_bin = cn.Query<InventorySummaryModel>(query, new { ItemMasterIds = summaries.Select(x => x.ItemMasterId), BinIds = summaries.Select(x => x.Bin.BinId) }).ToList()
                                .GroupBy(x => new { x.BinId, x.ItemMasterId }).Select(grp => new InventorySummaryModel
                                {
                                    TotalQty = grp.Sum(d => d.Qty),
                                    ItemMasterId = grp.FirstOrDefault().ItemMasterId,
                                    BinId = grp.FirstOrDefault().BinId
                                }).ToList();

                            // Loads active warehouse summaries, each with only its latest log row,
                            // which the correlated subquery picks as the highest
                            // WarehouseSummaryLogId. Because of the inner join, only summaries
                            // with at least one log row come back. splitOn starts the log object
                            // at WarehouseSummaryLogId, and the map gives each summary a fresh
                            // one-item log list.
                            var summaries_warehouse = cn.Query<a_warehouse_summary, a_warehouse_summary_log, a_warehouse_summary>($"select * from a_warehouse_summary a inner join a_warehouse_summary_log b on b.WarehouseSummaryLogId = (select c.WarehouseSummaryLogId from a_warehouse_summary_log c where a.WarehouseSummaryId = c.WarehouseSummaryId order by c.WarehouseSummaryLogId desc limit 1) where a.ItemMasterId in @ItemMasterIds and a.WarehouseId in @WarehouseIds and a.IsActive"
                                , (summary, summary_log) => { summary.a_warehouse_summary_log = new List<a_warehouse_summary_log>(); summary.a_warehouse_summary_log.Add(summary_log); return summary; }
                                , new { ItemMasterIds = summaries.Select(x => x.ItemMasterId), WarehouseIds = summaries.Select(x => x.Bin.a_zone.WarehouseId) }, splitOn: "WarehouseSummaryLogId").ToList();

                            // Same load for zone summaries: each active one with its single latest
                            // log row, for the input items and zones.
                            var summaries_zon = cn.Query<a_zone_summary, a_zone_summary_log, a_zone_summary>($"select * from a_zone_summary a inner join a_zone_summary_log b on b.ZoneSummaryLogId = (select c.ZoneSummaryLogId from a_zone_summary_log c where a.ZoneSummaryId = c.ZoneSummaryId order by c.ZoneSummaryLogId desc limit 1) where a.ItemMasterId in @ItemMasterIds and a.ZoneId in @ZoneIds and a.IsActive"
                                , (summary, summary_log) => { summary.a_zone_summary_log = new List<a_zone_summary_log>(); summary.a_zone_summary_log.Add(summary_log); return summary; }
                                , new { ItemMasterIds = summaries.Select(x => x.ItemMasterId), ZoneIds = summaries.Select(x => x.Bin.ZoneId) }, splitOn: "ZoneSummaryLogId").ToList();

                            // Same load for bin summaries, with the latest log row for each.
                            var summaries_bin = cn.Query<a_bin_summary, a_bin_summary_log, a_bin_summary>($"select * from a_bin_summary a inner join a_bin_summary_log b on b.BinSummaryLogId = (select c.BinSummaryLogId from a_bin_summary_log c where a.BinSummaryId = c.BinSummaryId order by c.BinSummaryLogId desc limit 1) where a.ItemMasterId in @ItemMasterIds and a.BinId in @BinIds and a.IsActive"
                                , (summary, summary_log) => { summary.a_bin_summary_log = new List<a_bin_summary_log>(); summary.a_bin_summary_log.Add(summary_log); return summary; }
                                , new { ItemMasterIds = summaries.Select(x => x.ItemMasterId), BinIds = summaries.Select(x => x.Bin.BinId) }, splitOn: "BinSummaryLogId").ToList();

                            // The item level filters by company rather than by location, matching
                            // the compId tag on the serial totals.
                            var summaries_item = cn.Query<a_item_master_summary, a_item_master_summary_log, a_item_master_summary>($"select * from a_item_master_summary a inner join a_item_master_summary_log b on b.ItemMasterSummaryLogId = (select c.ItemMasterSummaryLogId from a_item_master_summary_log c where a.ItemMasterSummaryId = c.ItemMasterSummaryId order by c.ItemMasterSummaryLogId desc limit 1) where a.ItemMasterId in @ItemMasterIds and a.CompanyId = @CompId and a.IsActive"
                                , (summary, summary_log) => { summary.a_item_master_summary_log = new List<a_item_master_summary_log>(); summary.a_item_master_summary_log.Add(summary_log); return summary; }
                                , new { ItemMasterIds = summaries.Select(x => x.ItemMasterId), CompId = compId }, splitOn: "ItemMasterSummaryLogId").ToList();

                            // For each item and warehouse, refresh an existing summary or create
                            // one if there is stock, then update or add today's log, and queue the
                            // summary for the merge.
                            foreach (var model in warehouse_groups)
                            {
                                // Both keys must match, because the loaded list can hold other
                                // pairs from the IN-list cross product.
                                a_warehouse_summary warehouse_summary = summaries_warehouse.FirstOrDefault(x => x.ItemMasterId == model.ItemMasterId && x.WarehouseId == model.Bin.a_zone.WarehouseId);
                                var item_serial_qty = item_serials_wsh.FirstOrDefault(x => x.ItemMasterId == model.ItemMasterId && x.WarehouseId == model.Bin.a_zone.WarehouseId);
                                // An existing summary is always refreshed and set to 0 when no
                                // in-stock serials remain, so an emptied location shows zero
                                // instead of its old count.
                                if (warehouse_summary != null)
                                {
                                    warehouse_summary.Count = item_serial_qty == null ? 0 : item_serial_qty.TotalQty;
                                    warehouse_summary.UpdatedDate = DateTime.Now;
                                }
                                else if (item_serial_qty != null && item_serial_qty.TotalQty > 0)
                                {
                                    // Reached only when stock is above zero, so a pair with
                                    // neither a summary nor stock gets no row.
                                    warehouse_summary = new a_warehouse_summary
                                    {
                                        WarehouseId = model.Bin.a_zone.WarehouseId,
                                        ItemMasterId = (int)model.ItemMasterId,
                                        ItemUomId = itemMasteruoms.Any(s => s.ItemMasterId == (int)model.ItemMasterId) ? itemMasteruoms.FirstOrDefault(s => s.ItemMasterId == (int)model.ItemMasterId).ItemUomId : 1,
                                        Count = (item_serial_qty.TotalQty),
                                        IsActive = true,
                                        CreatedDate = DateTime.Now
                                    };
                                }
                                // From here the summary, loaded or new, gets its log for cur_date.
                                if (warehouse_summary != null)
                                {
                                    // Only the latest log was loaded, so today's row is found only
                                    // when it is that latest row.
                                    var warehouse_summary_log = warehouse_summary.a_warehouse_summary_log.FirstOrDefault(s => s.Date == cur_date && s.IsActive);
                                    // Today's log is overwritten, with 0 when stock is gone, so
                                    // several runs in one day leave one row holding the last
                                    // total.
                                    if (warehouse_summary_log != null)
                                    {
                                        warehouse_summary_log.Count = item_serial_qty == null ? 0 : item_serial_qty.TotalQty;
                                        warehouse_summary_log.UpdatedDate = DateTime.Now;
                                    }
                                    else if (item_serial_qty != null && item_serial_qty.TotalQty > 0)
                                    {
                                        // The previous log to carry forward from, the one with the
                                        // highest id; null for a new summary, whose log list is
                                        // empty.
                                        var existing_summary = warehouse_summary.a_warehouse_summary_log.Any() ? warehouse_summary.a_warehouse_summary_log.OrderByDescending(s => s.WarehouseSummaryLogId).FirstOrDefault() : null;
                                        // Example: the latest log is dated the day before with
                                        // Count 40, and today's total is 35, so the new row has
                                        // Date today, Count 35, BFFromDate the day before and
                                        // BFCount 40. With no earlier log, BFFromDate is null and
                                        // BFCount is 0. When stock is 0 and today has no log, no
                                        // row is added, but the summary still goes to the merge
                                        // with Count 0.
                                        warehouse_summary_log = new a_warehouse_summary_log
                                        {
                                            Date = cur_date,
                                            Count = item_serial_qty == null ? 0 : item_serial_qty.TotalQty,
                                            BFFromDate = existing_summary?.Date,
                                            BFCount = existing_summary != null ? existing_summary.Count : 0,
                                            IsActive = true,
                                            CreatedDate = DateTime.Now
                                        };
                                        // Attached to the summary so AlsoBulkMerge writes it and
                                        // AfterAction gives it the parent WarehouseSummaryId.
                                        warehouse_summary.a_warehouse_summary_log.Add(warehouse_summary_log);
                                    }
                                    // Queued even when the log is unchanged, so the refreshed
                                    // Count and UpdatedDate are saved.
                                    warehouse_summaries.Add(warehouse_summary);
                                }
                            }

                            // Zone level: the same steps as the warehouse loop, with ZoneId as the
                            // location key.
                            foreach (var model in zone_groups)
                            {
                                // Both item and zone must match; the loaded list may hold other
                                // pairs.
                                var zone_summary = summaries_zon.FirstOrDefault(x => x.ItemMasterId == model.ItemMasterId && x.ZoneId == model.Bin.ZoneId);
                                var item_serial_qty = item_serials_zon.FirstOrDefault(x => x.ItemMasterId == model.ItemMasterId && x.ZoneId == model.Bin.ZoneId);
                                // Set to 0 when the zone has no in-stock serials left for this
                                // item.
                                if (zone_summary != null)
                                {
                                    zone_summary.Count = item_serial_qty == null ? 0 : item_serial_qty.TotalQty;
                                    zone_summary.UpdatedDate = DateTime.Now;
                                }
                                else if (item_serial_qty != null && item_serial_qty.TotalQty > 0)
                                {
                                    // A new zone summary is made only when stock is above zero.
                                    zone_summary = new a_zone_summary
                                    {
                                        ZoneId = model.Bin.ZoneId,
                                        ItemMasterId = (int)model.ItemMasterId,
                                        ItemUomId = itemMasteruoms.Any(s => s.ItemMasterId == (int)model.ItemMasterId) ? itemMasteruoms.FirstOrDefault(s => s.ItemMasterId == (int)model.ItemMasterId).ItemUomId : 1,
                                        Count = (item_serial_qty.TotalQty),
                                        IsActive = true,
                                        CreatedDate = DateTime.Now
                                    };
                                }
                                if (zone_summary != null)
                                {
                                    // Found only when today's row is the single latest log that
                                    // was loaded.
                                    var zone_summary_log = zone_summary.a_zone_summary_log.FirstOrDefault(s => s.Date == cur_date && s.IsActive);
                                    if (zone_summary_log != null)
                                    {
                                        zone_summary_log.Count = item_serial_qty == null ? 0 : item_serial_qty.TotalQty;
                                        zone_summary_log.UpdatedDate = DateTime.Now;
                                    }
                                    else if (item_serial_qty != null && item_serial_qty.TotalQty > 0)
                                    {
                                        // The source of the brought-forward date and count; null
                                        // when the summary has no earlier log.
                                        var existing_summary = zone_summary.a_zone_summary_log.Any() ? zone_summary.a_zone_summary_log.OrderByDescending(s => s.ZoneSummaryLogId).FirstOrDefault() : null;
                                        zone_summary_log = new a_zone_summary_log
                                        {
                                            Date = cur_date,
                                            Count = item_serial_qty == null ? 0 : item_serial_qty.TotalQty,
                                            BFFromDate = existing_summary?.Date,
                                            BFCount = existing_summary != null ? existing_summary.Count : 0,
                                            IsActive = true,
                                            CreatedDate = DateTime.Now
                                        };
                                        // Attached so the zone log merge writes it with the parent
                                        // id set by AfterAction.
                                        zone_summary.a_zone_summary_log.Add(zone_summary_log);
                                    }
                                    // Queued whether or not a log row changed, so the summary
                                    // count is saved.
                                    zone_summaries.Add(zone_summary);
                                }
                            }

                            // This loop groups the input by item and bin, so each bin summary is
                            // processed once per item, looked up by that bin and item.
                            foreach (var model in summaries.GroupBy(x => new { x.ItemMasterId, x.Bin.BinId }).Select(f => f.First()))
                            {
                                // The bin summary for exactly this item and bin, if one was
                                // loaded.
                                var bin_summary = summaries_bin.FirstOrDefault(x => x.ItemMasterId == model.ItemMasterId && x.BinId == model.Bin.BinId);
                                var item_serial_qty = item_serials_bin.FirstOrDefault(x => x.ItemMasterId == model.ItemMasterId && x.BinId == model.Bin.BinId);
                                // Set to 0 when no in-stock serials remain in the bin.
                                if (bin_summary != null)
                                {
                                    bin_summary.Count = item_serial_qty == null ? 0 : item_serial_qty.TotalQty;
                                    bin_summary.UpdatedDate = DateTime.Now;
                                }
                                else if (item_serial_qty != null && item_serial_qty.TotalQty > 0)
                                {
                                    // A new bin summary is made only when stock is above zero.
                                    bin_summary = new a_bin_summary
                                    {
                                        BinId = model.Bin.BinId,
                                        ItemMasterId = (int)model.ItemMasterId,
                                        ItemUomId = itemMasteruoms.Any(s => s.ItemMasterId == (int)model.ItemMasterId) ? itemMasteruoms.FirstOrDefault(s => s.ItemMasterId == (int)model.ItemMasterId).ItemUomId : 1,
                                        Count = (item_serial_qty.TotalQty),
                                        IsActive = true,
                                        CreatedDate = DateTime.Now
                                    };
                                }
                                if (bin_summary != null)
                                {
                                    // Today's row is matched on Date and IsActive, and only the
                                    // single latest log is loaded.
                                    var bin_summary_log = bin_summary.a_bin_summary_log.FirstOrDefault(s => s.Date == cur_date && s.IsActive);
                                    if (bin_summary_log != null)
                                    {
                                        bin_summary_log.Count = item_serial_qty == null ? 0 : item_serial_qty.TotalQty;
                                        bin_summary_log.UpdatedDate = DateTime.Now;
                                    }
                                    else if (item_serial_qty != null && item_serial_qty.TotalQty > 0)
                                    {
                                        // Carries the previous log's date and count into the new
                                        // row; with none, BFFromDate is null and BFCount is 0.
                                        var existing_summary = bin_summary.a_bin_summary_log.Any() ? bin_summary.a_bin_summary_log.OrderByDescending(s => s.BinSummaryLogId).FirstOrDefault() : null;
                                        bin_summary_log = new a_bin_summary_log
                                        {
                                            Date = cur_date,
                                            Count = (item_serial_qty.TotalQty),
                                            BFFromDate = existing_summary?.Date,
                                            BFCount = existing_summary != null ? existing_summary.Count : 0,
                                            IsActive = true,
                                            CreatedDate = DateTime.Now
                                        };
                                        // Attached so AlsoBulkMerge writes it under the bin
                                        // summary's id.
                                        bin_summary.a_bin_summary_log.Add(bin_summary_log);
                                    }
                                    // Every loaded or newly made bin summary is queued.
                                    bin_summaries.Add(bin_summary);
                                }
                            }

                            // Item level for compId, counting stock across all locations.
                            foreach (var model in item_groups)
                            {
                                // Loaded summaries are already filtered to compId and the totals
                                // are tagged with it, so the company check holds for every loaded
                                // row.
                                var item_master_summary = summaries_item.FirstOrDefault(x => x.ItemMasterId == model.ItemMasterId && x.CompanyId == compId);
                                var item_serial_qty = item_serials.FirstOrDefault(x => x.ItemMasterId == model.ItemMasterId && x.CompanyId == compId);
                                if (item_master_summary != null)
                                {
                                    // Set to 0 when the item has no in-stock serials left
                                    // anywhere.
                                    item_master_summary.Count = item_serial_qty == null ? 0 : item_serial_qty.TotalQty;
                                    item_master_summary.UpdatedDate = DateTime.Now;
                                }
                                else if (item_serial_qty != null && item_serial_qty.TotalQty > 0)
                                {
                                    // A new company-level summary is made only when stock is above
                                    // zero.
                                    item_master_summary = new a_item_master_summary
                                    {
                                        CompanyId = compId,
                                        ItemMasterId = (int)model.ItemMasterId,
                                        ItemUomId = itemMasteruoms.Any(s => s.ItemMasterId == (int)model.ItemMasterId) ? itemMasteruoms.FirstOrDefault(s => s.ItemMasterId == (int)model.ItemMasterId).ItemUomId : 1,
                                        Count = (item_serial_qty.TotalQty),
                                        IsActive = true,
                                        CreatedDate = DateTime.Now
                                    };
                                }
                                if (item_master_summary != null)
                                {
                                    // Found only if today's row is the single latest log that was
                                    // loaded.
                                    var item_master_summary_log = item_master_summary.a_item_master_summary_log.FirstOrDefault(s => s.Date == cur_date && s.IsActive);
                                    if (item_master_summary_log != null)
                                    {
                                        item_master_summary_log.Count = item_serial_qty == null ? 0 : item_serial_qty.TotalQty;
                                        item_master_summary_log.UpdatedDate = DateTime.Now;
                                    }
                                    else if (item_serial_qty != null && item_serial_qty.TotalQty > 0)
                                    {
                                        // With at most one log loaded, ordering by
                                        // ItemMasterSummaryId still returns that log; it is null
                                        // for a new summary.
                                        var existing_summary = item_master_summary.a_item_master_summary_log.Any() ? item_master_summary.a_item_master_summary_log.OrderByDescending(s => s.ItemMasterSummaryId).FirstOrDefault() : null;
                                        item_master_summary_log = new a_item_master_summary_log
                                        {
                                            Date = cur_date,
                                            Count = item_serial_qty.TotalQty,
                                            BFFromDate = existing_summary?.Date,
                                            BFCount = existing_summary != null ? existing_summary.Count : 0,
                                            IsActive = true,
                                            CreatedDate = DateTime.Now
                                        };
                                        // Attached so the item log merge writes it with the parent
                                        // id set by AfterAction.
                                        item_master_summary.a_item_master_summary_log.Add(item_master_summary_log);
                                    }
                                    // Every loaded or newly made item summary is queued.
                                    item_master_summaries.Add(item_master_summary);
                                }
                            }

                            // Parents are written first: BulkMerge fires AfterAction, so every log
                            // already holds its parent id when AlsoBulkMerge writes the logs.
                            // Empty lists are skipped.
                            if (warehouse_summaries.Count > 0)
                            {
                                context.BulkMerge(warehouse_summaries)
                                    .AlsoBulkMerge(s => s.a_warehouse_summary_log);
                            }
                            // Zone summaries and then their logs, in the same parent-first order.
                            if (zone_summaries.Count > 0)
                            {
                                context.BulkMerge(zone_summaries)
                                    .AlsoBulkMerge(s => s.a_zone_summary_log);
                            }
                            // Bin summaries and then their logs.
                            if (bin_summaries.Count > 0)
                            {
                                context.BulkMerge(bin_summaries)
                                    .AlsoBulkMerge(s => s.a_bin_summary_log);
                            }
                            // Company-level item summaries and then their logs.
                            if (item_master_summaries.Count > 0)
                            {
                                context.BulkMerge(item_master_summaries)
                                    .AlsoBulkMerge(s => s.a_item_master_summary_log);
                            }

                            // Marks the scope complete, and the commit happens when the scope is
                            // disposed at the end of its block; if an exception comes before this,
                            // all four levels are rolled back.
                            txn.Complete();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure ends up here after the scope has been disposed without Complete, so
                // nothing was saved. The method then returns normally, and the caller gets no sign
                // of the failure.
                var errors = new List<string> { LogHelper.GetExceptionMessage(e) };
                // Logged under the name UpdateSummary, not the method's own name.
                logger.Log("UpdateSummary", errors);
            }
        }
    }
}

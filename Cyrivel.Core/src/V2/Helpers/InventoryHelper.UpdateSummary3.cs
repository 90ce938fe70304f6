/*
 * Recomputes stock-count summaries at four levels (bin, zone, warehouse and item) for the items
 * and locations in the input, and returns the summary rows it touched without saving them. It
 * first registers Dapper Plus mappings on the passed context. When these rows are saved through
 * that context, the mappings copy each summary's generated id onto its log rows. For each distinct
 * item-and-location key it sums qualifying serial quantities and loads the active summary with its
 * newest log. It then updates the summary, creates it, or skips it. All reads go through the one
 * connection, and any exception is logged and turns the result into null.
 */
using Cyrivel.Data.Model;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Transactions;
using Z.Dapper.Plus;
using Dapper;
using Cyrivel.Core.V2.Models;

namespace Cyrivel.Core.V2.Helpers
{
    public partial class InventoryHelper
    {
        /// <summary>
        /// Every input entry needs a Bin with its a_zone loaded, and its ItemMasterId is read with
        /// .Value when a row is created, because the grouping and the queries below dereference
        /// them. compId is used only at item level. Null is returned when anything inside the try
        /// throws, which callers can tell apart from the empty collection returned for empty input.
        /// </summary>
        public static SummariesCollectionModel UpdateSummary3(IEnumerable<SummaryModel> summaries, int compId, DapperPlusContext context, DbConnection connection)
        {
            // Empty input returns four empty lists before any mapping or query runs, so callers
            // can iterate the result without a null check. This check sits outside the try, so it
            // is not covered by the catch below.
            if (summaries.ToList().Count == 0) return new SummariesCollectionModel() { WarehouseSummary = new List<a_warehouse_summary>(), ZoneSummary = new List<a_zone_summary>(), BinSummary = new List<a_bin_summary>(), ItemMasterSummary = new List<a_item_master_summary>() };

            // Created before the try so that the catch block can log through the same instance.
            LogHelper logHelper = new LogHelper();
            try
            {
                // A date with a midnight time part. A log row counts as today's only when its Date
                // equals this exactly, and every new log row is stamped with it.
                DateTime cur_date = DateTime.Today;

                // Maps the entity to its table and identity column, and keeps the log collection
                // out of the columns written. After a summary row is inserted or updated through
                // this context, the AfterAction hook copies its identity value onto every attached
                // log. This gives a new summary's logs the id the database just generated. No bulk
                // action runs in this method, so these hooks take effect only if the returned rows
                // are later saved through the same context.
                context.Entity<a_warehouse_summary>().Table("a_warehouse_summary").Identity(x => x.WarehouseSummaryId).Ignore(x => x.a_warehouse_summary_log)
                    .AfterAction((ActionType, x) =>
                    {
                        if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Update)
                        {
                            x.a_warehouse_summary_log.ToList().ForEach((s) => { s.WarehouseSummaryId = x.WarehouseSummaryId; });
                        }
                    });
                // Zone summaries get the same table, identity and log-id hand-down setup, keyed by
                // ZoneSummaryId.
                context.Entity<a_zone_summary>().Table("a_zone_summary").Identity(x => x.ZoneSummaryId).Ignore(x => x.a_zone_summary_log)
                    .AfterAction((ActionType, x) =>
                    {
                        if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Update)
                        {
                            x.a_zone_summary_log.ToList().ForEach((s) => { s.ZoneSummaryId = x.ZoneSummaryId; });
                        }
                    });
                // Same setup for bin summaries, keyed by BinSummaryId.
                context.Entity<a_bin_summary>().Table("a_bin_summary").Identity(x => x.BinSummaryId).Ignore(x => x.a_bin_summary_log)
                    .AfterAction((ActionType, x) =>
                    {
                        if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Update)
                        {
                            x.a_bin_summary_log.ToList().ForEach((s) => { s.BinSummaryId = x.BinSummaryId; });
                        }
                    });
                // Same setup for item summaries, keyed by ItemMasterSummaryId.
                context.Entity<a_item_master_summary>().Table("a_item_master_summary").Identity(x => x.ItemMasterSummaryId).Ignore(x => x.a_item_master_summary_log)
                    .AfterAction((ActionType, x) =>
                    {
                        if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Update)
                        {
                            x.a_item_master_summary_log.ToList().ForEach((s) => { s.ItemMasterSummaryId = x.ItemMasterSummaryId; });
                        }
                    });

                // One result list per level. Each collects the summaries that were found or
                // created for a key, whatever their new count.
                List<a_warehouse_summary> warehouse_summaries = new List<a_warehouse_summary>();
                List<a_zone_summary> zone_summaries = new List<a_zone_summary>();
                List<a_bin_summary> bin_summaries = new List<a_bin_summary>();
                List<a_item_master_summary> item_master_summaries = new List<a_item_master_summary>();

                // summaries to be updated
                List<SummaryModel> warehouses = summaries.GroupBy(x => new { x.ItemMasterId, x.Bin.a_zone.WarehouseId }).Select(f => new SummaryModel
                {
                    Bin = f.FirstOrDefault().Bin,
                    ItemMasterId = f.FirstOrDefault().ItemMasterId,
                }).ToList();
                // Builds one entry per item and zone, keeping the first input entry's Bin only to
                // carry the ZoneId into the queries. For example, entries for item 5 in bins 10
                // and 11, both in zone 2 of warehouse 1, give two bin keys, one zone key and one
                // warehouse key. Each level is therefore recomputed once per key rather than once
                // per input entry.
                List<SummaryModel> zones = summaries.GroupBy(x => new { x.ItemMasterId, x.Bin.ZoneId }).Select(f => new SummaryModel
                {
                    Bin = f.FirstOrDefault().Bin,
                    ItemMasterId = f.FirstOrDefault().ItemMasterId,
                }).ToList();
                // One entry per item, with no Bin set. The item loop reads only ItemMasterId, so
                // an item moved across several locations still has its total recomputed once.
                List<SummaryModel> item_master = summaries.GroupBy(x => new { x.ItemMasterId }).Select(f => new SummaryModel
                {
                    ItemMasterId = f.FirstOrDefault().ItemMasterId,
                }).ToList();

                // Loads each requested item's active base unit of measure in one query. Dapper
                // expands the id sequence into the IN list, and repeated ids only repeat values in
                // that list. A newly created summary at any level takes its ItemUomId from here,
                // or 1 when the item has no matching unit.
                var uoms = connection.Query<a_item_uom>("select * from a_item_uom where ItemMasterId in @ItemMasterIds && IsBase && IsActive", new { ItemMasterIds = summaries.Select(x => x.ItemMasterId) }).ToList();

                // Holds each query text in turn. It is reassigned before every call, so no
                // statement carries over from the previous one.
                string sql = "";
                #region Bin summary

                // This loop runs over one entry per item and bin pair, so a repeated pair is
                // loaded and added to the bin list only once.
                foreach (var summary in summaries.GroupBy(x => new { x.ItemMasterId, x.Bin.BinId }).Select(f => f.First()))
                {
                    // Sums the quantity of serials in this bin that are active and received, and
                    // not issued, disposed, written off, sold or on a pallet. With GROUP BY on the
                    // two filtered keys the query yields one row or none. No row means the bin
                    // holds no qualifying stock of the item.
                    sql = "SELECT ItemMasterId AS ItemMasterId, SUM(Qty) AS TotalQty, BinId AS BinId \r\n" +
                                "                                FROM a_item_serial\r\n" +
                                "                                WHERE ItemMasterId = @ItemMasterId \r\n" +
                                "                                    AND BinId = @BinId \r\n" +
                                "                                    AND IsActive \r\n" +
                                "                                    AND IsReceived \r\n" +
                                "                                    AND !IsIssued \r\n" +
                                "                                    AND !IsDisposed \r\n" +
                                "                                    AND !IsWriteOff \r\n" +
                                "                                    AND !IsSold\r\n" +
                                "                                    AND !IsPallet\r\n" +
                                "                                GROUP BY ItemMasterId, BinId;";
                    // Null when no serial qualifies. The branches below treat that as a total of
                    // 0.
                    var bins_data = connection.QueryFirstOrDefault<InventorySummaryModel>(sql, new { ItemMasterId = summary.ItemMasterId, BinId = summary.Bin.BinId });
                    // Fetches the active bin summary for the pair together with only its newest
                    // log, chosen as the highest log id per summary. Both joins are inner, so a
                    // summary row with no log at all does not appear in the result.
                    sql = "WITH LatestSummaryLog AS (\r\n" +
                                "                                    SELECT BinSummaryId, MAX(BinSummaryLogId) AS LatestLogId\r\n" +
                                "                                    FROM a_bin_summary_log\r\n" +
                                "                                    GROUP BY BinSummaryId\r\n" +
                                "                                )\r\n" +
                                "                                SELECT a.*, b.*\r\n" +
                                "                                FROM a_bin_summary a\r\n" +
                                "                                INNER JOIN LatestSummaryLog l ON a.BinSummaryId = l.BinSummaryId\r\n" +
                                "                                INNER JOIN a_bin_summary_log b ON b.BinSummaryLogId = l.LatestLogId\r\n" +
                                "                                WHERE a.ItemMasterId = @ItemMasterId AND a.BinId = @BinId AND a.IsActive;";
                    // Multi-mapping splits each row at BinSummaryLogId: the columns before it fill
                    // the summary and the rest fill the log. That log becomes the sole entry of a
                    // fresh list. FirstOrDefault keeps the first row when more than one active
                    // summary matches the pair, and gives null when none does.
                    a_bin_summary b_summary = connection.Query<a_bin_summary, a_bin_summary_log, a_bin_summary>(sql,
                    (o, summary_log) =>
                    {
                        o.a_bin_summary_log = new List<a_bin_summary_log>();
                        o.a_bin_summary_log.Add(summary_log);
                        return o;
                    }, new { ItemMasterId = summary.ItemMasterId, BinId = summary.Bin.BinId }, splitOn: "BinSummaryLogId").FirstOrDefault();

                    // An existing summary always takes the current total, dropping to 0 when no
                    // qualifying serial remains. A missing summary is created only for a positive
                    // total, so zero-stock pairs never produce new rows.
                    if (b_summary != null)
                    {
                        b_summary.Count = bins_data == null ? 0 : bins_data.TotalQty;
                        b_summary.UpdatedDate = DateTime.Now;
                    }
                    else if (bins_data != null && bins_data.TotalQty > 0)
                    {
                        // Built without a BinSummaryId. The Identity mapping above supplies one if
                        // the row is later inserted through the context.
                        b_summary = new a_bin_summary
                        {
                            BinId = summary.Bin.BinId,
                            ItemMasterId = summary.ItemMasterId.Value,
                            ItemUomId = uoms.Any(s => s.ItemMasterId == summary.ItemMasterId.Value) ? uoms.FirstOrDefault(x => x.ItemMasterId == summary.ItemMasterId.Value).ItemUomId : 1,
                            Count = bins_data.TotalQty,
                            IsActive = true,
                            CreatedDate = DateTime.Now
                        };
                    }

                    if (b_summary != null)
                    {
                        // Only the newest log was loaded, so this finds today's row only when that
                        // newest log is dated today and active. Otherwise a new log may be added
                        // below.
                        a_bin_summary_log log = b_summary.a_bin_summary_log.FirstOrDefault(s => s.Date == cur_date && s.IsActive);

                        // Today's log is overwritten in place with the current total, again
                        // falling to 0 when stock is gone. Repeated runs on the same day therefore
                        // update one row rather than adding another.
                        if (log != null)
                        {
                            log.Count = bins_data == null ? 0 : bins_data.TotalQty;
                            log.UpdatedDate = DateTime.Now;
                        }
                        else if (bins_data != null && bins_data.TotalQty > 0)
                        {
                            // Carries the previous balance forward from the newest loaded log.
                            // Suppose that log is dated an earlier day with Count 12 and the
                            // current total is 15. The new log then gets Count 15, BFCount 12 and
                            // BFFromDate set to that earlier date. A summary with no logs gives
                            // BFCount 0 and a null BFFromDate.
                            var bf_log = b_summary.a_bin_summary_log.Any() ? b_summary.a_bin_summary_log.OrderByDescending(s => s.BinSummaryLogId).FirstOrDefault() : null;
                            log = new a_bin_summary_log { Date = cur_date, Count = bins_data == null ? 0 : bins_data.TotalQty, BFFromDate = bf_log?.Date, BFCount = bf_log == null ? 0 : bf_log.Count, IsActive = true, CreatedDate = DateTime.Now };
                            b_summary.a_bin_summary_log.Add(log);
                        }

                        // Added even when its count is now 0, so a pair that lost all its stock is
                        // still returned, carrying the zeroed count.
                        bin_summaries.Add(b_summary);
                    }
                    // Logged for every processed pair, including pairs for which no summary was
                    // added.
                    logHelper.Log("Update Bin Summary", new List<string>() { $"Bin summary processed and added into list [BinId: {summary.Bin.BinId}, ItemMasterId: {summary.ItemMasterId}]" });
                }

                #endregion

                #region Zone summary

                // Applies the same update, create or skip steps as the bin loop, once per item and
                // zone key built above.
                foreach (var summary in zones)
                {
                    // Zone total: joins each serial to its bin and filters on the bin's ZoneId,
                    // with the same serial state filters as the bin total. The result is the
                    // item's sum over all bins of the zone, not only the bins named in the input.
                    sql = "SELECT a.ItemMasterId AS ItemMasterId, SUM(a.Qty) AS TotalQty, b.ZoneId AS ZoneId \r\n" +
                                "                                FROM a_item_serial a\r\n" +
                                "                                INNER JOIN a_bin b ON a.BinId = b.BinId\r\n" +
                                "                                WHERE a.ItemMasterId = @ItemMasterId \r\n" +
                                "                                    AND b.ZoneId = @ZoneId\r\n" +
                                "                                    AND a.IsActive \r\n" +
                                "                                    AND a.IsReceived \r\n" +
                                "                                    AND !a.IsIssued \r\n" +
                                "                                    AND !a.IsDisposed \r\n" +
                                "                                    AND !a.IsWriteOff \r\n" +
                                "                                    AND !a.IsSold\r\n" +
                                "                                    AND !a.IsPallet\r\n" +
                                "                                GROUP BY a.ItemMasterId, b.ZoneId;";
                    // ZoneId comes from the first input entry's Bin in the group. Any other bin of
                    // that zone would give the same value.
                    var zones_data = connection.QueryFirstOrDefault<InventorySummaryModel>(sql, new { ItemMasterId = summary.ItemMasterId, ZoneId = summary.Bin.ZoneId });
                    sql = "WITH LatestSummaryLog AS (\r\n" +
                                "                                    SELECT ZoneSummaryId, MAX(ZoneSummaryLogId) AS LatestLogId\r\n" +
                                "                                    FROM a_zone_summary_log\r\n" +
                                "                                    GROUP BY ZoneSummaryId\r\n" +
                                "                                )\r\n" +
                                "                                SELECT a.*, b.*\r\n" +
                                "                                FROM a_zone_summary a\r\n" +
                                "                                INNER JOIN LatestSummaryLog l ON a.ZoneSummaryId = l.ZoneSummaryId\r\n" +
                                "                                INNER JOIN a_zone_summary_log b ON b.ZoneSummaryLogId = l.LatestLogId\r\n" +
                                "                                WHERE a.ItemMasterId = @ItemMasterId AND a.ZoneId = @ZoneId AND a.IsActive;";
                    // Splits at ZoneSummaryLogId, so the zone summary carries only its newest log,
                    // as in the bin case.
                    var z_summary = connection.Query<a_zone_summary, a_zone_summary_log, a_zone_summary>(sql,
                    (y, summary_log) =>
                    {
                        y.a_zone_summary_log = new List<a_zone_summary_log>();
                        y.a_zone_summary_log.Add(summary_log);
                        return y;
                    }, new { ItemMasterId = summary.ItemMasterId, ZoneId = summary.Bin.ZoneId}, splitOn: "ZoneSummaryLogId").FirstOrDefault();

                    // An existing zone summary takes the current total, or 0 when none qualifies.
                    // A new one is built only for a positive total.
                    if (z_summary != null)
                    {
                        z_summary.Count = zones_data == null ? 0 : zones_data.TotalQty;
                        z_summary.UpdatedDate = DateTime.Now;
                    }
                    else if (zones_data != null && zones_data.TotalQty > 0)
                    {
                        z_summary = new a_zone_summary
                        {
                            ZoneId = summary.Bin.ZoneId,
                            ItemMasterId = summary.ItemMasterId.Value,
                            ItemUomId = uoms.Any(s => s.ItemMasterId == summary.ItemMasterId.Value) ? uoms.FirstOrDefault(x => x.ItemMasterId == summary.ItemMasterId.Value).ItemUomId : 1,
                            Count = zones_data.TotalQty,
                            IsActive = true,
                            CreatedDate = DateTime.Now
                        };
                    }

                    if (z_summary != null)
                    {
                        // Matches only when the newest loaded log is dated today and active.
                        a_zone_summary_log log = z_summary.a_zone_summary_log.FirstOrDefault(s => s.Date == cur_date && s.IsActive);

                        if (log != null)
                        {
                            log.Count = zones_data == null ? 0 : zones_data.TotalQty;
                            log.UpdatedDate = DateTime.Now;
                        }
                        else if (zones_data != null && zones_data.TotalQty > 0)
                        {
                            // Copies the newest loaded log's date and count into BFFromDate and
                            // BFCount of the new row, or null and 0 when there is no earlier log.
                            var bf_log = z_summary.a_zone_summary_log.Any() ? z_summary.a_zone_summary_log.OrderByDescending(s => s.ZoneSummaryLogId).FirstOrDefault() : null;
                            log = new a_zone_summary_log { Date = cur_date, Count = zones_data == null ? 0 : zones_data.TotalQty, BFFromDate = bf_log?.Date, BFCount = bf_log == null ? 0 : bf_log.Count, IsActive = true, CreatedDate = DateTime.Now };
                            z_summary.a_zone_summary_log.Add(log);
                        }

                        // Added whenever a zone summary exists, including one whose count just
                        // dropped to 0.
                        zone_summaries.Add(z_summary);
                    }
                    // Logged once per zone key, whether or not a summary was added.
                    logHelper.Log("Update Zone Summary", new List<string>() { $"Zone summary processed and added into list [ZoneId: {summary.Bin.ZoneId}, ItemMasterId: {summary.ItemMasterId}]" });
                }

                #endregion

                #region Warehouse summary

                // Runs once per item and warehouse key, reaching the warehouse through the
                // representative bin's a_zone.
                foreach (var summary in warehouses)
                {
                    // Warehouse total: joins serial to bin to zone and filters on the zone's
                    // WarehouseId, so stock in every zone of the warehouse counts toward it.
                    sql = "SELECT a.ItemMasterId AS ItemMasterId, SUM(a.Qty) AS TotalQty, c.WarehouseId AS WarehouseId\r\n" +
                                "                                FROM a_item_serial a\r\n" +
                                "                                INNER JOIN a_bin b ON a.BinId = b.BinId\r\n" +
                                "                                INNER JOIN a_zone c ON b.ZoneId = c.ZoneId\r\n" +
                                "                                WHERE a.ItemMasterId = @ItemMasterId \r\n" +
                                "                                    AND c.WarehouseId = @WarehouseId\r\n" +
                                "                                    AND a.IsActive \r\n" +
                                "                                    AND a.IsReceived \r\n" +
                                "                                    AND !a.IsIssued \r\n" +
                                "                                    AND !a.IsDisposed \r\n" +
                                "                                    AND !a.IsWriteOff \r\n" +
                                "                                    AND !a.IsSold\r\n" +
                                "                                    AND !a.IsPallet\r\n" +
                                "                                GROUP BY a.ItemMasterId, c.WarehouseId;";
                    // Null when the warehouse holds no qualifying serial for the item, which the
                    // branches below read as 0.
                    var warehouses_data = connection.QueryFirstOrDefault<InventorySummaryModel>(sql, new { ItemMasterId = summary.ItemMasterId, WarehouseId = summary.Bin.a_zone.WarehouseId });

                    sql = "WITH LatestSummaryLog AS (\r\n" +
                                "                                    SELECT WarehouseSummaryId, MAX(WarehouseSummaryLogId) AS LatestLogId\r\n" +
                                "                                    FROM a_warehouse_summary_log\r\n" +
                                "                                    GROUP BY WarehouseSummaryId\r\n" +
                                "                                )\r\n" +
                                "                                SELECT a.*, b.*\r\n" +
                                "                                FROM a_warehouse_summary a\r\n" +
                                "                                INNER JOIN LatestSummaryLog l ON a.WarehouseSummaryId = l.WarehouseSummaryId\r\n" +
                                "                                INNER JOIN a_warehouse_summary_log b ON b.WarehouseSummaryLogId = l.LatestLogId\r\n" +
                                "                                WHERE a.ItemMasterId = @ItemMasterId AND a.WarehouseId = @WarehouseId AND a.IsActive;";
                    // Loads the active warehouse summary with only its newest log, split at
                    // WarehouseSummaryLogId.
                    var w_summary = connection.Query<a_warehouse_summary, a_warehouse_summary_log, a_warehouse_summary>(sql,
                    (ea, summary_log) =>
                    {
                        ea.a_warehouse_summary_log = new List<a_warehouse_summary_log>();
                        ea.a_warehouse_summary_log.Add(summary_log);
                        return ea;
                    }, new { ItemMasterId = summary.ItemMasterId, WarehouseId = summary.Bin.a_zone.WarehouseId }, splitOn: "WarehouseSummaryLogId").FirstOrDefault();

                    // Same rule as the other levels: overwrite an existing count, including with
                    // 0, and create a summary only for positive stock.
                    if (w_summary != null)
                    {
                        w_summary.Count = warehouses_data == null ? 0 : warehouses_data.TotalQty;
                        w_summary.UpdatedDate = DateTime.Now;
                    }
                    else if (warehouses_data != null && warehouses_data.TotalQty > 0)
                    {
                        w_summary = new a_warehouse_summary
                        {
                            WarehouseId = summary.Bin.a_zone.WarehouseId,
                            ItemMasterId = summary.ItemMasterId.Value,
                            ItemUomId = uoms.Any(s => s.ItemMasterId == summary.ItemMasterId.Value) ? uoms.FirstOrDefault(x => x.ItemMasterId == summary.ItemMasterId.Value).ItemUomId : 1,
                            Count = warehouses_data.TotalQty,
                            IsActive = true,
                            CreatedDate = DateTime.Now
                        };
                    }

                    if (w_summary != null)
                    {
                        // Today's log is found only if the newest log is dated today and active.
                        a_warehouse_summary_log log = w_summary.a_warehouse_summary_log.FirstOrDefault(s => s.Date == cur_date && s.IsActive);

                        if (log != null)
                        {
                            log.Count = warehouses_data == null ? 0 : warehouses_data.TotalQty;
                            log.UpdatedDate = DateTime.Now;
                        }
                        else if (warehouses_data != null && warehouses_data.TotalQty > 0)
                        {
                            // The newest loaded log supplies the carried-forward date and count
                            // for the new row.
                            var bf_log = w_summary.a_warehouse_summary_log.Any() ? w_summary.a_warehouse_summary_log.OrderByDescending(s => s.WarehouseSummaryLogId).FirstOrDefault() : null;
                            log = new a_warehouse_summary_log { Date = cur_date, Count = warehouses_data == null ? 0 : warehouses_data.TotalQty, BFFromDate = bf_log?.Date, BFCount = bf_log == null ? 0 : bf_log.Count, IsActive = true, CreatedDate = DateTime.Now };
                            w_summary.a_warehouse_summary_log.Add(log);
                        }

                        // Added whenever a warehouse summary exists, whatever its new count.
                        warehouse_summaries.Add(w_summary);
                    }
                    // Logged once per warehouse key, even when nothing was added.
                    logHelper.Log("Update Warehouse Summary", new List<string>() { $"Warehouse summary processed and added into list [WarehouseId: {summary.Bin.a_zone.WarehouseId}, ItemMasterId: {summary.ItemMasterId}]" });
                }

                #endregion

                #region Item master summary

                // Runs once per distinct item, and its total covers every bin, not only those
                // named in the input.
                foreach (var summary in item_master)
                {
                    // No location filter here. compId is only echoed back as a CompanyId column
                    // and does not restrict which serials are summed.
                    sql = "SELECT ItemMasterId, SUM(Qty) AS TotalQty, @compId AS CompanyId \r\n" +
                                "                                FROM a_item_serial \r\n" +
                                "                                WHERE ItemMasterId = @ItemMasterId \r\n" +
                                "                                    AND IsActive \r\n" +
                                "                                    AND IsReceived \r\n" +
                                "                                    AND !IsIssued \r\n" +
                                "                                    AND !IsDisposed \r\n" +
                                "                                    AND !IsWriteOff \r\n" +
                                "                                    AND !IsSold\r\n" +
                                "                                    AND !IsPallet\r\n" +
                                "                                GROUP BY ItemMasterId";
                    // compId is passed because the query text names @compId, even though it is
                    // only selected.
                    var items_data = connection.QueryFirstOrDefault<InventorySummaryModel>(sql, new { ItemMasterId = summary.ItemMasterId, compId = compId });

                    sql = "WITH LatestSummaryLog AS (\r\n" +
                                "                                    SELECT ItemMasterSummaryId, MAX(ItemMasterSummaryLogId) AS LatestLogId\r\n" +
                                "                                    FROM a_item_master_summary_log\r\n" +
                                "                                    GROUP BY ItemMasterSummaryId\r\n" +
                                "                                )\r\n" +
                                "                                SELECT a.*, b.*\r\n" +
                                "                                FROM a_item_master_summary a\r\n" +
                                "                                INNER JOIN LatestSummaryLog l ON a.ItemMasterSummaryId = l.ItemMasterSummaryId\r\n" +
                                "                                INNER JOIN a_item_master_summary_log b ON b.ItemMasterSummaryLogId = l.LatestLogId\r\n" +
                                "                                WHERE a.ItemMasterId = @ItemMasterId AND a.IsActive;";
                    // Filters on ItemMasterId alone, so the first active item summary returned is
                    // the one updated.
                    var i_summary = connection.Query<a_item_master_summary, a_item_master_summary_log, a_item_master_summary>(sql,
                    (or, summary_log) =>
                    {
                        or.a_item_master_summary_log = new List<a_item_master_summary_log>();
                        or.a_item_master_summary_log.Add(summary_log);
                        return or;
                    }, new { ItemMasterId = summary.ItemMasterId }, splitOn: "ItemMasterSummaryLogId").FirstOrDefault();

                    // Same rule again: an existing summary takes the total or 0, and a missing one
                    // is created only for positive stock.
                    if (i_summary != null)
                    {
                        i_summary.Count = items_data == null ? 0 : items_data.TotalQty;
                        i_summary.UpdatedDate = DateTime.Now;
                    }
                    else if (items_data != null && items_data.TotalQty > 0)
                    {
                        // Only the item-level summary records a company, which is set from compId.
                        i_summary = new a_item_master_summary
                        {
                            ItemMasterId = summary.ItemMasterId.Value,
                            ItemUomId = uoms.Any(s => s.ItemMasterId == summary.ItemMasterId.Value) ? uoms.FirstOrDefault(x => x.ItemMasterId == summary.ItemMasterId.Value).ItemUomId : 1,
                            Count = items_data.TotalQty,
                            CompanyId = compId,
                            IsActive = true,
                            CreatedDate = DateTime.Now
                        };
                    }

                    if (i_summary != null)
                    {
                        // Finds today's log only when the newest loaded log is dated today and
                        // active.
                        a_item_master_summary_log log = i_summary.a_item_master_summary_log.FirstOrDefault(x => x.Date == cur_date && x.IsActive);
                        if (log != null)
                        {
                            log.Count = items_data == null ? 0 : items_data.TotalQty;
                            log.UpdatedDate = DateTime.Now;
                        }
                        else if (items_data != null && items_data.TotalQty > 0)
                        {
                            // Carry-forward values come from the newest loaded log, or are null
                            // and 0 when the summary has none.
                            var bf_log = i_summary.a_item_master_summary_log.Any() ? i_summary.a_item_master_summary_log.OrderByDescending(s => s.ItemMasterSummaryLogId).FirstOrDefault() : null;
                            log = new a_item_master_summary_log { Date = cur_date, Count = items_data == null ? 0 : items_data.TotalQty, BFFromDate = bf_log?.Date, BFCount = bf_log == null ? 0 : bf_log.Count, IsActive = true, CreatedDate = DateTime.Now };
                            i_summary.a_item_master_summary_log.Add(log);
                        }

                        // Added whenever an item summary exists, including one now at 0.
                        item_master_summaries.Add(i_summary);
                    }
                    // Logged once per item, whether or not a summary was added.
                    logHelper.Log("Update Item Master Summary", new List<string>() { $"Item master summary processed and added into list [ItemMasterId: {summary.ItemMasterId}]" });

                }

                #endregion

                // Returns the four lists. This method itself writes none of the counts, logs or
                // new rows built above to the database.
                return new SummariesCollectionModel()
                {
                    WarehouseSummary = warehouse_summaries,
                    ZoneSummary = zone_summaries,
                    BinSummary = bin_summaries,
                    ItemMasterSummary = item_master_summaries
                };
            }
            catch (Exception e)
            {
                // A failure anywhere in the mappings, queries or list building is logged under one
                // tag. The method then returns null, so summaries processed before the failure are
                // not returned.
                List<string> messages = new List<string>() { LogHelper.GetExceptionMessage(e) };
                logHelper.Log("UpdateSummary", messages);
                return null;
            }
        }

    }
}

/*
 * Recomputes per-item stock summaries at three levels (bin, zone and warehouse) from the item
 * serial table, and writes them back with their daily log rows. For each level it sums the
 * qualifying serial quantities, loads the existing active summary with only its latest log, then
 * updates or creates the summary and today's log and queues it in a list. Queued lists are flushed
 * with Dapper Plus bulk merges, each in its own transaction, every 3000 processed inputs and once
 * more at the end of the level. The levels run in the order bin, zone, warehouse on one open
 * connection, and the first failed batch ends the call with a failure response.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using Dapper;
using Cyrivel.Data.Model;
using Cyrivel.Core.V2.Models;
using JsonDataClass;
using Z.Dapper.Plus;

namespace Cyrivel.Core.V2.Helpers
{
    public partial class InventoryHelper
    {
        /// <summary>
        /// Each input needs a Bin, and Bin.a_zone must be loaded for the warehouse grouping.
        /// ItemMasterId must have a value wherever a new summary is built. The response reports
        /// success with the final message only after all three levels have committed or had nothing
        /// to write.
        /// </summary>
        public static JsonSimpleResponse UpdateSummaryDorvanix(IEnumerable<SummaryModel> summaries, int compId)
        {
            JsonSimpleResponse ret = new JsonSimpleResponse() { success = true, message = "" };
            // An empty input returns a failure before any database work. The input is enumerated
            // again by each grouping, by the UOM query and by the bin loop, so a lazily computed
            // sequence is evaluated once per use.
            if (summaries.ToList().Count == 0)
            {
                ret.success = false;
                ret.message = "Summary list is empty.";
                return ret;
            }

            // A single logger receives the per-input progress lines and the batch commit or
            // failure lines for all three levels.
            LogHelper _log = new LogHelper();
            try
            {
                // The Dapper queries and the Dapper Plus bulk merges share the connection taken
                // from the entity context. Disposing it at the end of the using block closes it on
                // every return path, including the early failure returns inside the batches.
                using (var con = new CyrivelDataEntities().Database.Connection)
                using (var context = new DapperPlusContext(con))
                {
                    // The date is captured once, so every log row matched or created in this run
                    // uses the same day even if the run passes midnight.
                    DateTime cur_date = DateTime.Today;
                    // The connection is opened explicitly because BeginTransaction on a closed
                    // DbConnection throws.
                    con.Open();

                    // The mapping names the table and marks the identity column so that generated
                    // ids are read back. It excludes the log navigation from the column mapping.
                    // After an Insert or Merge, AfterAction copies the summary's id onto every log
                    // in its collection, so the following ThenBulkMerge writes logs that carry the
                    // parent key. For example, a new summary that receives id 812 gets its new
                    // log's WarehouseSummaryId set to 812 before the logs are merged.
                    context.Entity<a_warehouse_summary>()
                        .Table("a_warehouse_summary")
                        .Identity(x => x.WarehouseSummaryId)
                        .Ignore(x => x.a_warehouse_summary_log)
                        .AfterAction((ActionType, x) => {
                            if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                x.a_warehouse_summary_log.ToList().ForEach(s => s.WarehouseSummaryId = x.WarehouseSummaryId);
                        });

                    // This is the same mapping for zone summaries: after an Insert or Merge, the
                    // generated ZoneSummaryId is pushed onto each child log before ThenBulkMerge
                    // writes them.
                    context.Entity<a_zone_summary>()
                        .Table("a_zone_summary")
                        .Identity(x => x.ZoneSummaryId)
                        .Ignore(x => x.a_zone_summary_log)
                        .AfterAction((ActionType, x) => {
                            if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                x.a_zone_summary_log.ToList().ForEach(s => s.ZoneSummaryId = x.ZoneSummaryId);
                        });

                    // This is the same mapping for bin summaries: after an Insert or Merge,
                    // BinSummaryId is copied to each log in a_bin_summary_log before the logs are
                    // merged.
                    context.Entity<a_bin_summary>()
                        .Table("a_bin_summary")
                        .Identity(x => x.BinSummaryId)
                        .Ignore(x => x.a_bin_summary_log)
                        .AfterAction((ActionType, x) => {
                            if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                x.a_bin_summary_log.ToList().ForEach(s => s.BinSummaryId = x.BinSummaryId);
                        });

                    // These lists hold the pending batch for each level. After each committed
                    // flush they are replaced with fresh lists, so a later batch never resends
                    // rows that were already committed.
                    var whSummaries = new List<a_warehouse_summary>();
                    var zoneSummaries = new List<a_zone_summary>();
                    var binSummaries = new List<a_bin_summary>();

                    // The inputs are grouped by item and zone, keeping the first element's Bin, so
                    // the zone pass runs once per item-zone pair. For example, item 7 in bins A
                    // and B of zone 3 yields one entry. Only Bin and ItemMasterId are copied into
                    // the new model.
                    var binGroupSummaries = summaries.GroupBy(x => new { x.ItemMasterId, x.Bin.ZoneId }).Select(f => new SummaryModel
                    {
                        Bin = f.FirstOrDefault().Bin,
                        ItemMasterId = f.FirstOrDefault().ItemMasterId
                    }).ToList();
                    // The inputs are grouped by item and Bin.a_zone.WarehouseId, so the warehouse
                    // pass runs once per item-warehouse pair, and the first element's Bin is used
                    // to reach the warehouse id.
                    var zoneGroupSummaries = summaries.GroupBy(x => new { x.ItemMasterId, x.Bin.a_zone.WarehouseId }).Select(f => new SummaryModel
                    {
                        Bin = f.FirstOrDefault().Bin,
                        ItemMasterId = f.FirstOrDefault().ItemMasterId
                    }).ToList();

                    string query = "";
                    // One query loads the active base UOM rows for every input item, and Dapper
                    // expands the enumerable into the IN list. These rows are used only to fill
                    // ItemUomId on newly created summaries. When an item has more than one
                    // matching row, the first one returned wins.
                    var uoms = con.Query<a_item_uom>("select * from a_item_uom where ItemMasterId in @ItemMasterIds && IsBase && IsActive", new { ItemMasterIds = summaries.Select(x => x.ItemMasterId) }).ToList();
                    // n counts the inputs processed in the current level, not the rows queued. It
                    // drives the 3000-input flush points and is reset before each level.
                    int n = 0;
                    // The bin pass walks the raw inputs without grouping, so a repeated item-bin
                    // pair is processed once for each occurrence.
                    foreach (var summary in summaries)
                    {
                        // The query sums Qty for one item in one bin over serial rows that are
                        // active and received, and not issued, disposed, written off, sold or
                        // palletised.
                        query = @"SELECT ItemMasterId AS ItemMasterId, SUM(Qty) AS TotalQty, BinId AS BinId 
                                  FROM a_item_serial
                                  WHERE ItemMasterId = @ItemMasterId 
                                        AND BinId = @BinId 
                                        AND IsActive 
                                        AND IsReceived 
                                        AND !IsIssued 
                                        AND !IsDisposed 
                                        AND !IsWriteOff 
                                        AND !IsSold
                                        AND !IsPallet
                                  GROUP BY ItemMasterId, BinId;";
                        // The result is null when no serial row qualifies, and null is treated as
                        // a count of zero below. For example, two qualifying rows with Qty 5 and 7
                        // give TotalQty 12.
                        var tmpBinSummaryLog = con.QueryFirstOrDefault<InventorySummaryModel>(query, new { ItemMasterId = summary.ItemMasterId, BinId = summary.Bin.BinId });

                        // The CTE picks the highest log id per summary. Because of the inner
                        // joins, only summaries that have at least one log row are returned, each
                        // paired with just its latest log.
                        query = @"WITH LatestSummaryLog AS (
                                      SELECT BinSummaryId, MAX(BinSummaryLogId) AS LatestLogId
                                      FROM a_bin_summary_log
                                      GROUP BY BinSummaryId
                                  )
                                  SELECT a.*, b.*
                                  FROM a_bin_summary a
                                  INNER JOIN LatestSummaryLog l ON a.BinSummaryId = l.BinSummaryId
                                  INNER JOIN a_bin_summary_log b ON b.BinSummaryLogId = l.LatestLogId
                                  WHERE a.ItemMasterId = @ItemMasterId AND a.BinId = @BinId AND a.IsActive;";
                        // Multi-mapping splits the columns at BinSummaryLogId: the columns before
                        // it fill a_bin_summary and the rest fill the log. Each summary's log
                        // collection becomes a one-element list, and FirstOrDefault yields null
                        // when no active summary with a log matches.
                        var binSummary = con.Query<a_bin_summary, a_bin_summary_log, a_bin_summary>(query, (o, summary_log) =>
                        {
                            o.a_bin_summary_log = new List<a_bin_summary_log>();
                            o.a_bin_summary_log.Add(summary_log);
                            return o;
                        }, new { ItemMasterId = summary.ItemMasterId, BinId = summary.Bin.BinId }, splitOn: "BinSummaryLogId").FirstOrDefault();
                        // An existing summary is overwritten with the current sum, including zero,
                        // so a bin whose stock has drained still gets its count updated.
                        if (binSummary != null)
                        {
                            binSummary.Count = tmpBinSummaryLog == null ? 0 : tmpBinSummaryLog.TotalQty;
                            binSummary.UpdatedDate = DateTime.Now;
                        }
                        else
                        {
                            // A new summary is built only for a positive quantity. When no summary
                            // exists and the sum is zero or absent, nothing is queued for this
                            // input.
                            if (tmpBinSummaryLog != null && tmpBinSummaryLog.TotalQty > 0)
                                binSummary = new a_bin_summary
                                {
                                    BinId = summary.Bin.BinId,
                                    ItemMasterId = summary.ItemMasterId.Value,
                                    ItemUomId = uoms.Any(s => s.ItemMasterId == summary.ItemMasterId.Value) ? uoms.FirstOrDefault(x => x.ItemMasterId == summary.ItemMasterId.Value).ItemUomId : 1,
                                    Count = tmpBinSummaryLog.TotalQty,
                                    IsActive = true,
                                    CreatedDate = DateTime.Now,
                                };
                        }

                        if (binSummary != null)
                        {
                            // Only the latest log was loaded, so a log for today is found only
                            // when the latest log is dated today. In that case it is updated in
                            // place instead of a second log being added for the same day.
                            var checkLog = binSummary.a_bin_summary_log.FirstOrDefault(s => s.Date == cur_date && s.IsActive);
                            if (checkLog != null)
                            {
                                checkLog.Count = tmpBinSummaryLog == null ? 0 : tmpBinSummaryLog.TotalQty;
                                checkLog.UpdatedDate = DateTime.Now;
                            }
                            else if (tmpBinSummaryLog != null && tmpBinSummaryLog.TotalQty > 0)
                            {
                                // When there is no log for today and the quantity is positive, the
                                // new log carries forward the latest log's date and count. For
                                // example, a latest log dated earlier with Count 40 and a current
                                // sum of 55 give Count 55, BFCount 40 and BFFromDate set to that
                                // earlier date. When the collection holds no log, BFFromDate is
                                // null and BFCount is 0. An existing summary with zero quantity
                                // and no log for today gets no new log, but it is still queued so
                                // that its zero count is merged.
                                var latestSummaryLog = binSummary.a_bin_summary_log.Any() ? binSummary.a_bin_summary_log.OrderByDescending(s => s.BinSummaryLogId).FirstOrDefault() : null;
                                var log = new a_bin_summary_log()
                                {
                                    Date = cur_date,
                                    Count = tmpBinSummaryLog == null ? 0 : tmpBinSummaryLog.TotalQty,
                                    BFFromDate = latestSummaryLog == null ? null : latestSummaryLog.Date,
                                    BFCount = latestSummaryLog == null ? 0 : latestSummaryLog.Count,
                                    IsActive = true,
                                    CreatedDate = DateTime.Now,
                                };
                                // The new log is added to the summary's collection so that
                                // ThenBulkMerge writes it. For a new summary, its parent id is
                                // filled by the AfterAction hook.
                                binSummary.a_bin_summary_log.Add(log);
                            }
                            // Existing summaries are queued as well, so the merge updates their
                            // count and dates, and their loaded latest log is merged along with
                            // them.
                            binSummaries.Add(binSummary);
                        }
                        // One progress line is written per processed input, whether or not
                        // anything was queued.
                        _log.Log("Update Bin Summary", new List<string> { string.Format("Bin summary processed and added into list [BinId: {0}, ItemMasterId: {1}]", summary.Bin.BinId, summary.ItemMasterId) });

                        n++;
                        // Every 3000th processed input flushes the queue. Skipped inputs still
                        // advance n, so a batch can hold fewer than 3000 rows. For example, n =
                        // 6000 gives batch 2, logged as range 3001 - 6000.
                        if (n % 3000 == 0)
                        {
                            int batch = n / 3000;
                            using (var transaction = con.BeginTransaction())
                            {
                                try
                                {
                                    // The summaries are merged before their logs, because the
                                    // AfterAction hook must assign parent ids to the logs in
                                    // between.
                                    context.BulkMerge(binSummaries)
                                        .ThenBulkMerge(x => x.a_bin_summary_log);
                                    transaction.Commit();
                                    _log.Log("Bulk Merge Bin Summary", new List<string> { string.Format("Bin summary batch {0} committed. ({1} - {2})", batch, ((batch - 1) * 3000) + 1, batch * 3000) });
                                    // The list is replaced only after the commit. On failure the
                                    // method returns at once, so no batch is retried.
                                    binSummaries = new List<a_bin_summary>();
                                }
                                catch (Exception ex)
                                {
                                    // A rollback covers only this batch. Batches committed earlier
                                    // in this level, and levels already finished, stay committed.
                                    transaction.Rollback();
                                    _log.Log("Bulk Merge Bin Summary", new List<string> { string.Format("Bin summary bulk merge failed at batch {0}. ({1} - {2})", batch, ((batch - 1) * 3000) + 1, batch * 3000) });
                                    ret.success = false;
                                    ret.message = LogHelper.GetExceptionMessage(ex);
                                    return ret;
                                }
                            }
                        }
                    }
                    // This flushes the remainder after the loop. For example, n = 7000 with two
                    // earlier flushes gives batch 3, logged from 6001 to 6000 plus the number of
                    // queued rows. When the last flush emptied the list, this block is skipped.
                    if (binSummaries.Count > 0)
                    {
                        int batch = (n / 3000) + 1;
                        using (var transaction = con.BeginTransaction())
                        {
                            try
                            {
                                context.BulkMerge(binSummaries).ThenBulkMerge(x => x.a_bin_summary_log);
                                transaction.Commit();
                                _log.Log("Bulk Merge Bin Summary", new List<string> {
                                    string.Format("Bin summary batch {0} committed. ({1} - {2})", batch, ((batch - 1) * 3000) + 1, ((batch - 1) * 3000) + binSummaries.Count),
                                    "All bin summary committed successfully.",
                                });
                                binSummaries = new List<a_bin_summary>();
                            }
                            catch (Exception ex)
                            {
                                transaction.Rollback();
                                _log.Log("Bulk Merge Bin Summary", new List<string> { string.Format("Bin summary bulk merge failed at batch {0}. ({1} - {2})", batch, ((batch - 1) * 3000) + 1, ((batch - 1) * 3000) + binSummaries.Count) });
                                ret.success = false;
                                ret.message = LogHelper.GetExceptionMessage(ex);
                                return ret;
                            }
                        }
                    }

                    // The zone pass starts only after every bin batch has committed. n is reset so
                    // that zone batch numbers and ranges restart at 1.
                    n = 0;
                    // Each iteration handles one item-zone pair produced by the grouping above,
                    // using the first grouped element's Bin.ZoneId.
                    foreach (var summary in binGroupSummaries)
                    {
                        // The query sums the qualifying serial quantities across every bin of the
                        // zone by joining a_bin, with the same status filters as the bin query.
                        query = @"SELECT a.ItemMasterId AS ItemMasterId, SUM(a.Qty) AS TotalQty, b.ZoneId AS ZoneId 
                                  FROM a_item_serial a
                                  INNER JOIN a_bin b ON a.BinId = b.BinId
                                  WHERE a.ItemMasterId = @ItemMasterId 
                                        AND b.ZoneId = @ZoneId
                                        AND a.IsActive 
                                        AND a.IsReceived 
                                        AND !a.IsIssued 
                                        AND !a.IsDisposed 
                                        AND !a.IsWriteOff 
                                        AND !a.IsSold
                                        AND !a.IsPallet
                                  GROUP BY a.ItemMasterId, b.ZoneId;";
                        // The result is null when no qualifying serial exists in the zone, and
                        // null is later treated as a count of zero.
                        var tmpZoneSummaryLog = con.QueryFirstOrDefault<InventorySummaryModel>(query, new { ItemMasterId = summary.ItemMasterId, ZoneId = summary.Bin.ZoneId });

                        // The CTE returns each active zone summary for the item and zone with its
                        // single latest log. Summaries without any log row are not returned.
                        query = @"WITH LatestSummaryLog AS (
                                      SELECT ZoneSummaryId, MAX(ZoneSummaryLogId) AS LatestLogId
                                      FROM a_zone_summary_log
                                      GROUP BY ZoneSummaryId
                                  )
                                  SELECT a.*, b.*
                                  FROM a_zone_summary a
                                  INNER JOIN LatestSummaryLog l ON a.ZoneSummaryId = l.ZoneSummaryId
                                  INNER JOIN a_zone_summary_log b ON b.ZoneSummaryLogId = l.LatestLogId
                                  WHERE a.ItemMasterId = @ItemMasterId AND a.ZoneId = @ZoneId AND a.IsActive;";
                        // The columns are split at ZoneSummaryLogId, and each summary's log
                        // collection is replaced by a one-element list holding its latest log.
                        var zoneSummary = con.Query<a_zone_summary, a_zone_summary_log, a_zone_summary>(query, (ds, summary_log) =>
                        {
                            ds.a_zone_summary_log = new List<a_zone_summary_log>();
                            ds.a_zone_summary_log.Add(summary_log);
                            return ds;
                        }, new { ItemMasterId = summary.ItemMasterId, ZoneId = summary.Bin.ZoneId }, splitOn: "ZoneSummaryLogId").FirstOrDefault();
                        // An existing zone summary takes the current sum, which is zero when the
                        // query returned nothing.
                        if (zoneSummary != null)
                        {
                            zoneSummary.Count = tmpZoneSummaryLog == null ? 0 : tmpZoneSummaryLog.TotalQty;
                            zoneSummary.UpdatedDate = DateTime.Now;
                        }
                        else
                        {
                            // A zone summary is created only when the zone holds a positive
                            // quantity, with ItemUomId taken from the base UOM or falling back to
                            // 1.
                            if (tmpZoneSummaryLog != null && tmpZoneSummaryLog.TotalQty > 0)
                                zoneSummary = new a_zone_summary
                                {
                                    ZoneId = summary.Bin.ZoneId,
                                    ItemMasterId = summary.ItemMasterId.Value,
                                    ItemUomId = uoms.Any(s => s.ItemMasterId == summary.ItemMasterId.Value) ? uoms.FirstOrDefault(x => x.ItemMasterId == summary.ItemMasterId.Value).ItemUomId : 1,
                                    Count = tmpZoneSummaryLog.TotalQty,
                                    IsActive = true,
                                    CreatedDate = DateTime.Now,
                                };
                        }

                        if (zoneSummary != null)
                        {
                            // Only the latest log is loaded, so a match means the latest log is
                            // dated today, and it is updated instead of duplicated.
                            var checkLog = zoneSummary.a_zone_summary_log.FirstOrDefault(s => s.Date == cur_date && s.IsActive);
                            if (checkLog != null)
                            {
                                checkLog.Count = tmpZoneSummaryLog == null ? 0 : tmpZoneSummaryLog.TotalQty;
                                checkLog.UpdatedDate = DateTime.Now;
                            }
                            else if (tmpZoneSummaryLog != null && tmpZoneSummaryLog.TotalQty > 0)
                            {
                                // The new log records today's sum and carries forward the latest
                                // log's date and count, or null and 0 when the collection is
                                // empty.
                                var latestSummaryLog = zoneSummary.a_zone_summary_log.Any() ? zoneSummary.a_zone_summary_log.OrderByDescending(s => s.ZoneSummaryLogId).FirstOrDefault() : null;
                                var log = new a_zone_summary_log()
                                {
                                    Date = cur_date,
                                    Count = tmpZoneSummaryLog == null ? 0 : tmpZoneSummaryLog.TotalQty,
                                    BFFromDate = latestSummaryLog == null ? null : latestSummaryLog.Date,
                                    BFCount = latestSummaryLog == null ? 0 : latestSummaryLog.Count,
                                    IsActive = true,
                                    CreatedDate = DateTime.Now,
                                };
                                zoneSummary.a_zone_summary_log.Add(log);
                            }
                            // Both updated and new zone summaries are queued for the next merge.
                            zoneSummaries.Add(zoneSummary);
                        }
                        _log.Log("Update Zone Summary", new List<string> { string.Format("Zone summary processed and added into list [ZoneId: {0}, ItemMasterId: {1}]", summary.Bin.ZoneId, summary.ItemMasterId) });

                        n++;
                        // The zone queue is flushed every 3000 processed item-zone pairs, with the
                        // same batch arithmetic as the bin pass.
                        if (n % 3000 == 0)
                        {
                            int batch = n / 3000;
                            using (var transaction = con.BeginTransaction())
                            {
                                try
                                {
                                    // Zone summaries are merged first, so that AfterAction can set
                                    // ZoneSummaryId on their logs before the logs are merged.
                                    context.BulkMerge(zoneSummaries)
                                        .ThenBulkMerge(x => x.a_zone_summary_log);
                                    transaction.Commit();
                                    _log.Log("Bulk Merge Zone Summary", new List<string> { string.Format("Zone summary batch {0} committed. ({1} - {2})", batch, ((batch - 1) * 3000) + 1, batch * 3000) });
                                    zoneSummaries = new List<a_zone_summary>();
                                }
                                catch (Exception ex)
                                {
                                    // The rollback discards only this zone batch. The failure
                                    // message from the exception is returned while earlier commits
                                    // remain.
                                    transaction.Rollback();
                                    _log.Log("Bulk Merge Zone Summary", new List<string> { string.Format("Zone summary bulk merge failed at batch {0}. ({1} - {2})", batch, ((batch - 1) * 3000) + 1, batch * 3000) });
                                    ret.success = false;
                                    ret.message = LogHelper.GetExceptionMessage(ex);
                                    return ret;
                                }
                            }
                        }
                    }
                    // This flushes the zone remainder, numbered one past the last full batch.
                    if (zoneSummaries.Count > 0)
                    {
                        int batch = (n / 3000) + 1;
                        using (var transaction = con.BeginTransaction())
                        {
                            try
                            {
                                context.BulkMerge(zoneSummaries).ThenBulkMerge(x => x.a_zone_summary_log);
                                transaction.Commit();
                                _log.Log("Bulk Merge Zone Summary", new List<string> {
                                    string.Format("Zone summary batch {0} committed. ({1} - {2})", batch, ((batch - 1) * 3000) + 1, ((batch - 1) * 3000) + zoneSummaries.Count),
                                    "All zone summary committed successfully.",
                                });
                                zoneSummaries = new List<a_zone_summary>();
                            }
                            catch (Exception ex)
                            {
                                transaction.Rollback();
                                _log.Log("Bulk Merge Zone Summary", new List<string> { string.Format("Zone summary bulk merge failed at batch {0}. ({1} - {2})", batch, ((batch - 1) * 3000) + 1, ((batch - 1) * 3000) + zoneSummaries.Count) });
                                ret.success = false;
                                ret.message = LogHelper.GetExceptionMessage(ex);
                                return ret;
                            }
                        }
                    }

                    
                    // The warehouse pass runs last, after all zone batches have committed, and its
                    // batch numbering restarts at 1.
                    n = 0;
                    foreach (var summary in zoneGroupSummaries)
                    {
                        // The query sums the qualifying serial quantities across all bins of all
                        // zones in the warehouse, joining a_bin and a_zone to reach WarehouseId.
                        query = @"SELECT a.ItemMasterId AS ItemMasterId, SUM(a.Qty) AS TotalQty, c.WarehouseId AS WarehouseId
                                  FROM a_item_serial a
                                  INNER JOIN a_bin b ON a.BinId = b.BinId
                                  INNER JOIN a_zone c ON b.ZoneId = c.ZoneId
                                  WHERE a.ItemMasterId = @ItemMasterId 
                                        AND c.WarehouseId = @WarehouseId
                                        AND a.IsActive 
                                        AND a.IsReceived 
                                        AND !a.IsIssued 
                                        AND !a.IsDisposed 
                                        AND !a.IsWriteOff 
                                        AND !a.IsSold
                                        AND !a.IsPallet
                                  GROUP BY a.ItemMasterId, c.WarehouseId;";
                        // The warehouse id comes from the first grouped element's Bin.a_zone, and
                        // a null result means zero quantity.
                        var tmpWarehouseSummaryLog = con.QueryFirstOrDefault<InventorySummaryModel>(query, new { ItemMasterId = summary.ItemMasterId, WarehouseId = summary.Bin.a_zone.WarehouseId });

                        // The CTE returns each active warehouse summary for the item and
                        // warehouse, paired with its latest log only.
                        query = @"WITH LatestSummaryLog AS (
                                      SELECT WarehouseSummaryId, MAX(WarehouseSummaryLogId) AS LatestLogId
                                      FROM a_warehouse_summary_log
                                      GROUP BY WarehouseSummaryId
                                  )
                                  SELECT a.*, b.*
                                  FROM a_warehouse_summary a
                                  INNER JOIN LatestSummaryLog l ON a.WarehouseSummaryId = l.WarehouseSummaryId
                                  INNER JOIN a_warehouse_summary_log b ON b.WarehouseSummaryLogId = l.LatestLogId
                                  WHERE a.ItemMasterId = @ItemMasterId AND a.WarehouseId = @WarehouseId AND a.IsActive;";
                        // The columns are split at WarehouseSummaryLogId, and each summary keeps a
                        // one-element log list holding the latest log.
                        var warehouseSummary = con.Query<a_warehouse_summary, a_warehouse_summary_log, a_warehouse_summary>(query, (rs, summary_log) =>
                        {
                            rs.a_warehouse_summary_log = new List<a_warehouse_summary_log>();
                            rs.a_warehouse_summary_log.Add(summary_log);
                            return rs;
                        }, new { ItemMasterId = summary.ItemMasterId, WarehouseId = summary.Bin.a_zone.WarehouseId }, splitOn: "WarehouseSummaryLogId").FirstOrDefault();
                        // An existing warehouse summary is overwritten with the current total,
                        // including zero.
                        if (warehouseSummary != null)
                        {
                            warehouseSummary.Count = tmpWarehouseSummaryLog == null ? 0 : tmpWarehouseSummaryLog.TotalQty;
                            warehouseSummary.UpdatedDate = DateTime.Now;
                        }
                        else
                        {
                            // A warehouse summary is created only for a positive total, so
                            // warehouses that never held the item get no row.
                            if (tmpWarehouseSummaryLog != null && tmpWarehouseSummaryLog.TotalQty > 0)
                                warehouseSummary = new a_warehouse_summary
                                {
                                    WarehouseId = summary.Bin.a_zone.WarehouseId,
                                    ItemMasterId = summary.ItemMasterId.Value,
                                    ItemUomId = uoms.Any(s => s.ItemMasterId == summary.ItemMasterId.Value) ? uoms.FirstOrDefault(x => x.ItemMasterId == summary.ItemMasterId.Value).ItemUomId : 1,
                                    Count = tmpWarehouseSummaryLog.TotalQty,
                                    IsActive = true,
                                    CreatedDate = DateTime.Now,
                                };
                        }

                        if (warehouseSummary != null)
                        {
                            // A log for today is found only when the latest loaded log is dated
                            // today. It is then updated in place.
                            var checkLog = warehouseSummary.a_warehouse_summary_log.FirstOrDefault(s => s.Date == cur_date && s.IsActive);
                            if (checkLog != null)
                            {
                                checkLog.Count = tmpWarehouseSummaryLog == null ? 0 : tmpWarehouseSummaryLog.TotalQty;
                                checkLog.UpdatedDate = DateTime.Now;
                            }
                            else if (tmpWarehouseSummaryLog != null && tmpWarehouseSummaryLog.TotalQty > 0)
                            {
                                // The new log carries forward the latest log's date and count as
                                // the brought-forward values, beside today's total.
                                var latestSummaryLog = warehouseSummary.a_warehouse_summary_log.Any() ? warehouseSummary.a_warehouse_summary_log.OrderByDescending(s => s.WarehouseSummaryLogId).FirstOrDefault() : null;
                                var log = new a_warehouse_summary_log()
                                {
                                    Date = cur_date,
                                    Count = tmpWarehouseSummaryLog == null ? 0 : tmpWarehouseSummaryLog.TotalQty,
                                    BFFromDate = latestSummaryLog == null ? null : latestSummaryLog.Date,
                                    BFCount = latestSummaryLog == null ? 0 : latestSummaryLog.Count,
                                    IsActive = true,
                                    CreatedDate = DateTime.Now,
                                };
                                warehouseSummary.a_warehouse_summary_log.Add(log);
                            }
                            // Updated and new warehouse summaries are queued together, and the
                            // merge inserts or updates each one.
                            whSummaries.Add(warehouseSummary);
                        }
                        _log.Log("Update Warehouse Summary", new List<string> { string.Format("Warehouse summary processed and added into list [WarehouseId: {0}, ItemMasterId: {1}]", summary.Bin.a_zone.WarehouseId, summary.ItemMasterId) });

                        n++;
                        // The warehouse queue is flushed every 3000 processed item-warehouse
                        // pairs. As before, skipped pairs still count toward the batch boundary.
                        if (n % 3000 == 0)
                        {
                            int batch = n / 3000;
                            using (var transaction = con.BeginTransaction())
                            {
                                try
                                {
                                    // Warehouse summaries are merged before their logs, so the
                                    // AfterAction hook can copy WarehouseSummaryId onto the new
                                    // logs.
                                    context.BulkMerge(whSummaries)
                                        .ThenBulkMerge(x => x.a_warehouse_summary_log);
                                    transaction.Commit();
                                    _log.Log("Bulk Merge Warehouse Summary", new List<string> { string.Format("Warehouse summary batch {0} committed. ({1} - {2})", batch, ((batch - 1) * 3000) + 1, batch * 3000) });
                                    whSummaries = new List<a_warehouse_summary>();
                                }
                                catch (Exception ex)
                                {
                                    // The rollback discards only this batch. Bin and zone levels
                                    // committed earlier are not undone.
                                    transaction.Rollback();
                                    _log.Log("Bulk Merge Warehouse Summary", new List<string> { string.Format("Warehouse summary bulk merge failed at batch {0}. ({1} - {2})", batch, ((batch - 1) * 3000) + 1, batch * 3000) });
                                    ret.success = false;
                                    ret.message = LogHelper.GetExceptionMessage(ex);
                                    return ret;
                                }
                            }
                        }
                    }
                    // This flushes the remaining warehouse rows. The logged end of the range is
                    // based on the queued count, not on the processed inputs.
                    if (whSummaries.Count > 0)
                    {
                        int batch = (n / 3000) + 1;
                        using (var transaction = con.BeginTransaction())
                        {
                            try
                            {
                                context.BulkMerge(whSummaries).ThenBulkMerge(x => x.a_warehouse_summary_log);
                                transaction.Commit();
                                _log.Log("Bulk Merge Warehouse Summary", new List<string> {
                                    string.Format("Warehouse summary batch {0} committed. ({1} - {2})", batch, ((batch - 1) * 3000) + 1, ((batch - 1) * 3000) + whSummaries.Count),
                                    "All warehouse summary committed successfully.",
                                });
                                whSummaries = new List<a_warehouse_summary>();
                            }
                            catch (Exception ex)
                            {
                                transaction.Rollback();
                                _log.Log("Bulk Merge Warehouse Summary", new List<string> { string.Format("Warehouse summary bulk merge failed at batch {0}. ({1} - {2})", batch, ((batch - 1) * 3000) + 1, ((batch - 1) * 3000) + whSummaries.Count) });
                                ret.success = false;
                                ret.message = LogHelper.GetExceptionMessage(ex);
                                return ret;
                            }
                        }
                    }

                    

                    // This point is reached only when every batch at all three levels has
                    // committed, or when a level had nothing to write.
                    ret.success = true;
                    ret.message = "All summaries (bin, zone, warehouse) committed successfully.";
                    return ret;
                }
            }
            catch (Exception ex)
            {
                // This catches exceptions from opening the connection, from the per-input queries
                // or from anything outside the batch try blocks. Batches committed before the
                // exception stay committed.
                ret.success = false;
                ret.message = LogHelper.GetExceptionMessage(ex);
            }
            return ret;
        }
    }
}

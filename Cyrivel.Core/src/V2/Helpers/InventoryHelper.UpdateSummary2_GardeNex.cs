/*
 * Recomputes stored stock counts for a batch of item movements at four levels: warehouse, zone,
 * bin, and item master per company. Before that, it queues printing for the given serial
 * references. Current on-hand totals are summed in memory from qualifying a_item_serial rows.
 * Existing summary rows are loaded, each with its newest log row, and every level is reconciled
 * into a list of summaries with today's log attached. The lists are bulk merged through a
 * DapperPlusContext whose after-action hooks copy each parent's identity into its logs before the
 * logs are merged.
 */
using Cyrivel.Core.V2.Models;
using Cyrivel.Data;
using Cyrivel.Data.Model;
using Dapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Z.Dapper.Plus;

namespace Cyrivel.Core.V2.Helpers
{
    public partial class InventoryHelper
    {
        /// <summary>
        /// Each row's Bin must be non-null, because its ZoneId and BinId are read in grouping keys
        /// and query parameters. locId is the single warehouse that the warehouse level reads and
        /// writes, and compId is the company for the item master level. refNoList must not be null,
        /// since its Count is read before anything else. If the passed connection is still open
        /// when the method ends, it is closed and disposed.
        /// </summary>
        public static void UpdateSummary2_GardeNex(IEnumerable<SummaryModel> summaries, int userID, int compId, int locId, DbConnection connection, List<string> refNoList)
        {
            // An empty batch returns at once, before any query, print-queue write or connection
            // close. A null summaries throws from ToList.
            if (summaries.ToList().Count == 0) return;

            var logHelper = new LogHelper();

            try
            {
                // The context wraps the same connection used by the raw Dapper queries, so reads
                // and bulk writes share one connection.
                using (var context = new DapperPlusContext(connection))
                {
                    #region printing queue add
                    // Print-queue rows are written before any summary work, so they stay written
                    // even if a later step throws.
                    if (refNoList.Count > 0)
                    {
                        // Takes the first active printer the query returns. With no active
                        // printer, FirstOrDefault yields 0 and that value goes into every queue
                        // row.
                        var printerId = connection.Query<int>("select printerid from a_printer where isactive").FirstOrDefault();

                        var printingQueueItemList = new List<a_printing_queue>();
                        // Dapper expands the list parameter into an IN list. A reference matching
                        // no a_item_serial row adds nothing, and one matching several rows adds
                        // one queue row per match.
                        var query = "select itemserialid from a_item_serial where serial in @refNoList";
                        var _param = new { refNoList };
                        var itemSerialIdList = connection.Query<int>(query, _param).ToList();

                        foreach (var itemSerialId in itemSerialIdList)
                        {
                            // Each queue row starts unprinted and is stamped with the calling user
                            // and the local time.
                            var printingQueueItem = new a_printing_queue
                            {
                                ItemSerialId = itemSerialId,
                                CreatedDate = DateTime.Now,
                                CreatedBy = userID,
                                PrinterId = printerId,
                                IsPrinted = false
                            };
                            printingQueueItemList.Add(printingQueueItem);
                        }
                        // Inserted directly on the connection, because the context below
                        // configures no mapping for a_printing_queue.
                        connection.BulkInsert(printingQueueItemList);
                    }
                    #endregion

                    #region summary initialize
                    // Local date at midnight. A log counts as today's only when its Date equals
                    // this value exactly, and every new log gets this value.
                    var cur_date = DateTime.Today;

                    // Maps the warehouse summary table with WarehouseSummaryId as identity and
                    // leaves the log collection out of the column mapping. The after action runs
                    // per merged row and copies the inserted or matched identity into each log in
                    // the collection. That is what lets the later AlsoBulkMerge write the logs
                    // with the right parent key; logs attached to a newly created summary would
                    // otherwise keep their default parent id.
                    context
                    .Entity<a_warehouse_summary>()
                    .Table("a_warehouse_summary")
                    .Identity(x => x.WarehouseSummaryId)
                    .Ignore(x => x.a_warehouse_summary_log)
                    .AfterAction((type, x) =>
                    {
                        // Only insert and merge actions copy the identity down; other action kinds
                        // leave the logs untouched.
                        if (type == DapperPlusActionKind.Insert || type == DapperPlusActionKind.Merge)
                        {
                            x.a_warehouse_summary_log.ToList().ForEach(s => s.WarehouseSummaryId = x.WarehouseSummaryId);
                        }
                    });

                    // Same mapping and identity hand-off as the warehouse level, applied to zone
                    // summaries and their logs.
                    context
                    .Entity<a_zone_summary>()
                    .Table("a_zone_summary")
                    .Identity(x => x.ZoneSummaryId)
                    .Ignore(x => x.a_zone_summary_log)
                    .AfterAction((type, x) =>
                    {
                        if (type == DapperPlusActionKind.Insert || type == DapperPlusActionKind.Merge)
                        {
                            x.a_zone_summary_log.ToList().ForEach(s => s.ZoneSummaryId = x.ZoneSummaryId);
                        }
                    });

                    // Same mapping and identity hand-off, applied to bin summaries and their logs.
                    context
                    .Entity<a_bin_summary>()
                    .Table("a_bin_summary")
                    .Identity(x => x.BinSummaryId)
                    .Ignore(x => x.a_bin_summary_log)
                    .AfterAction((type, x) =>
                    {
                        if (type == DapperPlusActionKind.Insert || type == DapperPlusActionKind.Merge)
                        {
                            x.a_bin_summary_log.ToList().ForEach(s => s.BinSummaryId = x.BinSummaryId);
                        }
                    });

                    // Same mapping and identity hand-off, applied to item master summaries and
                    // their logs.
                    context
                    .Entity<a_item_master_summary>()
                    .Table("a_item_master_summary")
                    .Identity(x => x.ItemMasterSummaryId)
                    .Ignore(x => x.a_item_master_summary_log)
                    .AfterAction((type, x) =>
                    {
                        if (type == DapperPlusActionKind.Insert || type == DapperPlusActionKind.Merge)
                        {
                            x.a_item_master_summary_log.ToList().ForEach(s => s.ItemMasterSummaryId = x.ItemMasterSummaryId);
                        }
                    });



                    // One list per level collects the summaries to merge. A summary is added only
                    // when it was loaded from the database or newly created for a positive total.
                    List<a_warehouse_summary> warehouseList = new List<a_warehouse_summary>();
                    List<a_zone_summary> zoneList = new List<a_zone_summary>();
                    List<a_bin_summary> binList = new List<a_bin_summary>();
                    List<a_item_master_summary> master_summaryList = new List<a_item_master_summary>();


                    // Produces one entry per distinct item and zone, keeping the Bin of the
                    // group's first row so the zone loop can read its ZoneId. Example: rows (item
                    // 5, bin 10 in zone 2), (item 5, bin 11 in zone 2) and (item 5, bin 20 in zone
                    // 3) give two entries, one for zone 2 and one for zone 3.
                    var uniqueSummaryLevels = summaries.GroupBy(x => new { x.ItemMasterId, x.Bin.ZoneId }).Select(f => new SummaryModel { Bin = f.FirstOrDefault().Bin, ItemMasterId = f.FirstOrDefault().ItemMasterId }).ToList();
                    // Produces one entry per item. The kept Bin is not read by the warehouse loop,
                    // which uses locId as the warehouse for every item.
                    var uniqueWarehouseLevels = summaries.GroupBy(x => new { x.ItemMasterId }).Select(f => new SummaryModel { Bin = f.FirstOrDefault().Bin, ItemMasterId = f.FirstOrDefault().ItemMasterId }).ToList();
                    // Produces one entry per item with no Bin, for the company-wide level.
                    var uniqueMasterLevels = summaries.GroupBy(x => new { x.ItemMasterId }).Select(f => new SummaryModel { ItemMasterId = f.FirstOrDefault().ItemMasterId }).ToList();


                    #endregion

                    #region queries

                    // Base units of measure for the batch items. They are used only when a new
                    // summary needs an ItemUomId.
                    var baseUomList = connection.Query<a_item_uom>("select * from a_item_uom where ItemMasterId in @ItemMasterIds && IsBase && IsActive", new
                    {
                        ItemMasterIds = summaries.Select(x => x.ItemMasterId)
                    }).ToList();

                    // This filter repeats in each stock query. A serial counts as on hand only
                    // when it is active and received, and is not issued, disposed, written off,
                    // sold or a pallet.
                    var q = @"select ItemMasterId, Qty ";
                    q += @"from a_item_serial ";
                    q += @"where ItemMasterId in @ItemMasterIds ";
                    q += @"and IsActive and IsReceived and not IsIssued ";
                    q += @"and not IsDisposed and not IsWriteOff and not IsSold and not IsPallet";
                    // The item master total sums Qty over every qualifying serial of the item,
                    // with no warehouse or bin filter. CompanyId is set to compId in memory so the
                    // master loop can match on it. Example: serials of item 5 with Qty 4, 6 and 2
                    // give TotalQty 12.
                    var serialsMaster = connection.Query<InventorySummaryModel>(q, new
                    {
                        ItemMasterIds = summaries.Select(x => x.ItemMasterId)
                    }).ToList().GroupBy(x => new { x.ItemMasterId }).Select(grp => new InventorySummaryModel
                    {
                        ItemMasterId = grp.FirstOrDefault().ItemMasterId,
                        TotalQty = grp.Sum(d => d.Qty),
                        CompanyId = compId
                    }).ToList();


                    // Warehouse stock joins serial to bin to zone to reach WarehouseId, and is
                    // limited to locId.
                    q = @"select a.ItemMasterId, a.Qty, c.WarehouseId ";
                    q += @"from a_item_serial a ";
                    q += @"inner join a_bin b on a.BinId = b.BinId ";
                    q += @"inner join a_zone c on b.ZoneId = c.ZoneId ";
                    q += @"where a.ItemMasterId in @ItemMasterIds and c.WarehouseId in @WarehouseIds ";
                    q += @"and a.IsActive and IsReceived and not IsIssued ";
                    q += @"and not IsDisposed and not IsWriteOff and not IsSold and not IsPallet";
                    // Grouped by warehouse and item. Because only locId is queried, this yields at
                    // most one total per item.
                    var serialsWarehouse = connection.Query<InventorySummaryModel>(q, new
                    {
                        ItemMasterIds = summaries.Select(x => x.ItemMasterId),
                        WarehouseIds = new List<int>() { locId }
                    }).ToList().GroupBy(x => new { x.WarehouseId, x.ItemMasterId }).Select(grp => new InventorySummaryModel
                    {
                        TotalQty = grp.Sum(d => d.Qty),
                        ItemMasterId = grp.FirstOrDefault().ItemMasterId,
                        WarehouseId = grp.FirstOrDefault().WarehouseId
                    }).ToList();


                    // Zone stock joins serial to bin to reach the ZoneId.
                    q = @"select a.ItemMasterId, a.Qty, b.ZoneId ";
                    q += @"from a_item_serial a ";
                    q += @"inner join a_bin b on a.BinId = b.BinId ";
                    q += @"where a.ItemMasterId in @ItemMasterIds and b.ZoneId in @ZoneIds ";
                    q += @"and a.IsActive and IsReceived and not IsIssued ";
                    q += @"and not IsDisposed and not IsWriteOff and not IsSold and not IsPallet";
                    // Items and zones are filtered independently, so the result can hold
                    // item-and-zone pairs that no input row had. The zone loop only looks up the
                    // pairs it needs.
                    var serialsZone = connection.Query<InventorySummaryModel>(q, new
                    {
                        ItemMasterIds = summaries.Select(x => x.ItemMasterId),
                        ZoneIds = summaries.Select(x => x.Bin.ZoneId)
                    }).ToList().GroupBy(x => new { x.ZoneId, x.ItemMasterId }).Select(grp => new InventorySummaryModel
                    {
                        TotalQty = grp.Sum(d => d.Qty),
                        ItemMasterId = grp.FirstOrDefault().ItemMasterId,
                        ZoneId = grp.FirstOrDefault().ZoneId
                    }).ToList();


                    // Bin stock needs no join, because the serial row carries BinId itself.
                    q = @"select ItemMasterId, Qty, BinId ";
                    q += @"from a_item_serial ";
                    q += @"where ItemMasterId in @ItemMasterIds and BinId in @BinIds ";
                    q += @"and IsActive and IsReceived and not IsIssued ";
                    q += @"and not IsDisposed and not IsWriteOff and not IsSold and not IsPallet";
                    // As with zones, items and bins are filtered independently and then grouped
                    // per bin and item.
                    var serialsBin = connection.Query<InventorySummaryModel>(q, new
                    {
                        ItemMasterIds = summaries.Select(x => x.ItemMasterId),
                        BinIds = summaries.Select(x => x.Bin.BinId)
                    }).ToList().GroupBy(x => new { x.BinId, x.ItemMasterId }).Select(grp => new InventorySummaryModel
                    {
                        TotalQty = grp.Sum(d => d.Qty),
                        ItemMasterId = grp.FirstOrDefault().ItemMasterId,
                        BinId = grp.FirstOrDefault().BinId
                    }).ToList();

                    // Loads active warehouse summaries joined to their single newest log, chosen
                    // by the highest log id in the subquery. The inner join drops a summary that
                    // has no log rows at all, so the loop sees it as absent.
                    q = @"select * ";
                    q += "from a_warehouse_summary a ";
                    q += "inner join a_warehouse_summary_log b on b.WarehouseSummaryLogId ";
                    q += "= (select c.WarehouseSummaryLogId from a_warehouse_summary_log c where a.WarehouseSummaryId = c.WarehouseSummaryId order by c.WarehouseSummaryLogId desc limit 1) ";
                    q += "where a.ItemMasterId in @ItemMasterIds and a.WarehouseId in @WarehouseIds and a.IsActive";
                    // Dapper splits each result row at the WarehouseSummaryLogId column: earlier
                    // columns fill the summary and the rest fill the log. The map function gives
                    // each summary a fresh list holding only that newest log, so the later lookup
                    // for today's log sees just that row.
                    var whsReceiptsSummariesLogs = connection.Query<a_warehouse_summary, a_warehouse_summary_log, a_warehouse_summary>(q, (summary, summary_log) =>
                    {
                        summary.a_warehouse_summary_log = new List<a_warehouse_summary_log>();
                        summary.a_warehouse_summary_log.Add(summary_log);
                        return summary;
                    }, new
                    {
                        ItemMasterIds = summaries.Select(x => x.ItemMasterId),
                        WarehouseIds = new List<int>() { locId }
                    }, null, true, "WarehouseSummaryLogId").ToList();

                    // Same newest-log load for zone summaries, filtered by the batch items and
                    // zones.
                    q = @"select * ";
                    q += @"from a_zone_summary a ";
                    q += "inner join a_zone_summary_log b on b.ZoneSummaryLogId ";
                    q += "= (select c.ZoneSummaryLogId from a_zone_summary_log c where a.ZoneSummaryId = c.ZoneSummaryId order by c.ZoneSummaryLogId desc limit 1) ";
                    q += "where a.ItemMasterId in @ItemMasterIds and a.ZoneId in @ZoneIds and a.IsActive";
                    // The split happens at ZoneSummaryLogId, and each summary again holds only its
                    // newest log.
                    var zoneSummariesLogs = connection.Query<a_zone_summary, a_zone_summary_log, a_zone_summary>(q, (summary, summary_log) =>
                    {
                        summary.a_zone_summary_log = new List<a_zone_summary_log>();
                        summary.a_zone_summary_log.Add(summary_log);
                        return summary;
                    }, new
                    {
                        ItemMasterIds = summaries.Select(x => x.ItemMasterId),
                        ZoneIds = summaries.Select(x => x.Bin.ZoneId),
                    }, null, true, "ZoneSummaryLogId").ToList();

                    // Same newest-log load for bin summaries, filtered by the batch items and
                    // bins.
                    q = @"select * ";
                    q += @"from a_bin_summary a ";
                    q += "inner join a_bin_summary_log b on b.BinSummaryLogId ";
                    q += "= (select c.BinSummaryLogId from a_bin_summary_log c where a.BinSummaryId = c.BinSummaryId order by c.BinSummaryLogId desc limit 1) ";
                    q += "where a.ItemMasterId in @ItemMasterIds and a.BinId in @BinIds and a.IsActive";
                    // The split happens at BinSummaryLogId, and each summary holds only its newest
                    // log.
                    var binUserSummariesLogs = connection.Query<a_bin_summary, a_bin_summary_log, a_bin_summary>(q, (summary, summary_log) =>
                    {
                        summary.a_bin_summary_log = new List<a_bin_summary_log>();
                        summary.a_bin_summary_log.Add(summary_log);
                        return summary;
                    }, new
                    {
                        ItemMasterIds = summaries.Select(x => x.ItemMasterId),
                        BinIds = summaries.Select(x => x.Bin.BinId),
                    }, null, true, "BinSummaryLogId").ToList();

                    // Item master summaries are filtered by compId instead of by a location.
                    q = @"select * ";
                    q += @"from a_item_master_summary a ";
                    q += "inner join a_item_master_summary_log b on b.ItemMasterSummaryLogId ";
                    q += "= (select c.ItemMasterSummaryLogId from a_item_master_summary_log c where a.ItemMasterSummaryId = c.ItemMasterSummaryId order by c.ItemMasterSummaryLogId desc limit 1) ";
                    q += "where a.ItemMasterId in @ItemMasterIds and a.CompanyId = @CompId and a.IsActive";
                    // The split happens at ItemMasterSummaryLogId, and each summary holds only its
                    // newest log.
                    var master_summariesLogs = connection.Query<a_item_master_summary, a_item_master_summary_log, a_item_master_summary>(q, (summary, summary_log) =>
                    {
                        summary.a_item_master_summary_log = new List<a_item_master_summary_log>();
                        summary.a_item_master_summary_log.Add(summary_log);
                        return summary;
                    }, new
                    {
                        ItemMasterIds = summaries.Select(x => x.ItemMasterId),
                        CompId = compId
                    }, null, true, "ItemMasterSummaryLogId").ToList();

                    #endregion

                    #region logics
                    // Reconciles one stored summary per item at locId. An existing summary always
                    // gets the current total, or 0 when no qualifying serial remains. A missing
                    // summary is created only for a positive total, so an item with no stock and
                    // no summary produces nothing.
                    foreach (var model in uniqueWarehouseLevels)
                    {
                        var summary = whsReceiptsSummariesLogs.FirstOrDefault(x => x.ItemMasterId == model.ItemMasterId && x.WarehouseId == locId);
                        // Null when the item has no qualifying serial in locId.
                        var item = serialsWarehouse.FirstOrDefault(x => x.ItemMasterId == model.ItemMasterId && x.WarehouseId == locId);

                        if (summary != null)
                        {
                            summary.Count = item == null ? 0 : item.TotalQty;
                            summary.UpdatedDate = DateTime.Now;
                        }
                        else if (item != null)
                        {
                            if (item.TotalQty > 0)
                            {
                                // ItemUomId takes the item's base unit from baseUomList, or 1 when
                                // none is found. ItemMasterId.Value throws if the input row has no
                                // item id.
                                summary = new a_warehouse_summary
                                {
                                    WarehouseId = locId,
                                    ItemMasterId = model.ItemMasterId.Value,
                                    ItemUomId = baseUomList.Any(s => s.ItemMasterId == model.ItemMasterId.Value) ? baseUomList.FirstOrDefault(s => s.ItemMasterId == model.ItemMasterId.Value).ItemUomId : 1,
                                    Count = item.TotalQty,
                                    IsActive = true,
                                    CreatedDate = DateTime.Now,
                                };
                            }
                        }

                        if (summary != null)
                        {
                            // Only today's active log is updated in place. Because each loaded
                            // summary carries just its newest log, this matches only when that
                            // newest log is dated today.
                            var summary_log = summary.a_warehouse_summary_log.FirstOrDefault(s => s.Date == cur_date && s.IsActive);

                            // An existing log for today is overwritten, even to 0, so repeated
                            // calls on one day keep a single log per summary and date.
                            if (summary_log != null)
                            {
                                summary_log.Count = item == null ? 0 : item.TotalQty;
                                summary_log.UpdatedDate = DateTime.Now;
                            }
                            else
                            {
                                // When there is no log for today, a new one is added only for a
                                // positive total. An existing summary whose stock fell to zero
                                // keeps its updated Count of 0 but gets no new log.
                                if (item != null)
                                {
                                    if (item.TotalQty > 0)
                                    {
                                        // When the list is empty, the carried-forward date stays
                                        // null and the carried-forward count stays 0.
                                        var lastSummaryLog = summary.a_warehouse_summary_log.Any() ? 
                                        summary.a_warehouse_summary_log.OrderByDescending(s => s.WarehouseSummaryLogId).FirstOrDefault() : null;

                                        // Records today's count and carries forward the previous
                                        // log's date and count. Example: a newest log dated three
                                        // days ago with Count 12 and a current total of 15 gives
                                        // Date today, Count 15, BFFromDate three days ago and
                                        // BFCount 12.
                                        summary_log = new a_warehouse_summary_log
                                        {
                                            Date = cur_date,
                                            Count = item == null ? 0 : item.TotalQty,
                                            BFFromDate = lastSummaryLog?.Date,
                                            BFCount = lastSummaryLog != null ? lastSummaryLog.Count : 0,
                                            IsActive = true,
                                            CreatedDate = DateTime.Now
                                        };

                                        summary.a_warehouse_summary_log.Add(summary_log);
                                    }
                                }
                            }

                            // Both loaded and new summaries go to the list. The merge later
                            // inserts the new ones and updates the loaded ones.
                            warehouseList.Add(summary);
                        }

                    }

                    // The zone level follows the same rules as the warehouse level, keyed by item
                    // and the zone of the grouped row's bin.
                    foreach (var model in uniqueSummaryLevels)
                    {
                        var summary = zoneSummariesLogs.FirstOrDefault(x => x.ItemMasterId == model.ItemMasterId && x.ZoneId == model.Bin.ZoneId);
                        // Null when no qualifying serial of the item sits in that zone.
                        var item = serialsZone.FirstOrDefault(x => x.ItemMasterId == model.ItemMasterId && x.ZoneId == model.Bin.ZoneId);

                        if (summary != null)
                        {
                            summary.Count = item == null ? 0 : item.TotalQty;
                            summary.UpdatedDate = DateTime.Now;
                        }
                        else if (item != null)
                        {
                            if (item.TotalQty > 0)
                            {
                                // The new zone summary takes its ZoneId from the grouped row's
                                // bin, and its unit from the same base-unit fallback.
                                summary = new a_zone_summary
                                {
                                    ZoneId = model.Bin.ZoneId,
                                    ItemMasterId = model.ItemMasterId.Value,
                                    ItemUomId = baseUomList.Any(s => s.ItemMasterId == model.ItemMasterId.Value) ? baseUomList.FirstOrDefault(s => s.ItemMasterId == model.ItemMasterId.Value).ItemUomId : 1,
                                    Count = item.TotalQty,
                                    IsActive = true,
                                    CreatedDate = DateTime.Now
                                };
                            }
                        }

                        if (summary != null)
                        {
                            // As at the warehouse level, this matches only when the loaded newest
                            // log is dated today.
                            var summary_log = summary.a_zone_summary_log.FirstOrDefault(s => s.Date == cur_date && s.IsActive);

                            if (summary_log != null)
                            {
                                summary_log.Count = item == null ? 0 : item.TotalQty;
                                summary_log.UpdatedDate = DateTime.Now;
                            }
                            else
                            {
                                if (item != null)
                                {
                                    if (item.TotalQty > 0)
                                    {
                                        var lastSummaryLog = summary.a_zone_summary_log.Any() ?
                                        summary.a_zone_summary_log.OrderByDescending(s => s.ZoneSummaryLogId).FirstOrDefault() : null;

                                        // Same carry-forward as the warehouse log: today's total,
                                        // plus the previous log's date and count.
                                        summary_log = new a_zone_summary_log
                                        {
                                            Date = cur_date,
                                            Count = item == null ? 0 : item.TotalQty,
                                            BFFromDate = lastSummaryLog?.Date,
                                            BFCount = lastSummaryLog != null ? lastSummaryLog.Count : 0,
                                            IsActive = true,
                                            CreatedDate = DateTime.Now
                                        };

                                        summary.a_zone_summary_log.Add(summary_log);
                                    }
                                }
                            }

                            zoneList.Add(summary);
                        }
                    }

                    // The bin level walks the input rows grouped by item and bin, taking the
                    // first row of each group and matching on item and that row's bin.
                    foreach (var model in summaries.GroupBy(x => new { x.ItemMasterId, x.Bin.BinId }).Select(f => f.First()))
                    {
                        // Matches on item and the grouped row's BinId, so each bin's stored
                        // summary is reconciled at most once per call.
                        var summary = binUserSummariesLogs.FirstOrDefault(x => x.ItemMasterId == model.ItemMasterId && x.BinId == model.Bin.BinId);
                        // Null when no qualifying serial of the item sits in that bin.
                        var item = serialsBin.FirstOrDefault(x => x.ItemMasterId == model.ItemMasterId && x.BinId == model.Bin.BinId);

                        if (summary != null)
                        {
                            summary.Count = item == null ? 0 : item.TotalQty;
                            summary.UpdatedDate = DateTime.Now;
                        }
                        else if(item!= null)
                        {
                            if (item.TotalQty > 0)
                            {
                                // The new bin summary takes its BinId from the grouped row, with
                                // the same base-unit fallback.
                                summary = new a_bin_summary
                                {
                                    BinId = model.Bin.BinId,
                                    ItemMasterId = model.ItemMasterId.Value,
                                    ItemUomId = baseUomList.Any(s => s.ItemMasterId == model.ItemMasterId.Value) ? baseUomList.FirstOrDefault(s => s.ItemMasterId == model.ItemMasterId.Value).ItemUomId : 1,
                                    Count = item.TotalQty,
                                    IsActive = true,
                                    CreatedDate = DateTime.Now
                                };
                            }
                        }


                        if (summary != null)
                        {
                            // Again, only a newest log dated today is updated in place.
                            var summary_log = summary.a_bin_summary_log.FirstOrDefault(s => s.Date == cur_date && s.IsActive);

                            if (summary_log != null)
                            {
                                summary_log.Count = item == null ? 0 : item.TotalQty;
                                summary_log.UpdatedDate = DateTime.Now;
                            }
                            else
                            {
                                if (item != null)
                                {
                                    if (item.TotalQty > 0)
                                    {
                                        var lastSummaryLog = summary.a_bin_summary_log.Any() ? 
                                        summary.a_bin_summary_log.OrderByDescending(s => s.BinSummaryLogId).FirstOrDefault() : null;

                                        // Same carry-forward as the other levels.
                                        summary_log = new a_bin_summary_log
                                        {
                                            Date = cur_date,
                                            Count = item == null ? 0 : item.TotalQty,
                                            BFFromDate = lastSummaryLog?.Date,
                                            BFCount = lastSummaryLog != null ? lastSummaryLog.Count : 0,
                                            IsActive = true,
                                            CreatedDate = DateTime.Now
                                        };

                                        summary.a_bin_summary_log.Add(summary_log);
                                    }
                                }
                            }

                            binList.Add(summary);
                        }
                    }

                    // Applies the same rules per item within compId. Every serialsMaster entry
                    // carries compId, so the CompanyId match only affects which stored summary is
                    // found.
                    foreach (var model in uniqueMasterLevels)
                    {
                        var summary = master_summariesLogs.FirstOrDefault(x => x.ItemMasterId == model.ItemMasterId && x.CompanyId == compId);
                        var item = serialsMaster.FirstOrDefault(x => x.ItemMasterId == model.ItemMasterId && x.CompanyId == compId);

                        if (summary != null)
                        {
                            summary.Count = item == null ? 0 : item.TotalQty;
                            summary.UpdatedDate = DateTime.Now;
                        }
                        else if(item != null)
                        {
                            if (item.TotalQty > 0)
                            {
                                // The new company-level summary is keyed by compId and the item,
                                // with the same base-unit fallback.
                                summary = new a_item_master_summary
                                {
                                    CompanyId = compId,
                                    ItemMasterId = model.ItemMasterId.Value,
                                    ItemUomId = baseUomList.Any(s => s.ItemMasterId == model.ItemMasterId.Value) ? baseUomList.FirstOrDefault(s => s.ItemMasterId == model.ItemMasterId.Value).ItemUomId : 1,
                                    Count = item.TotalQty,
                                    IsActive = true,
                                    CreatedDate = DateTime.Now
                                };
                            }
                        }

                        if (summary != null)
                        {
                            // Again, only a newest log dated today is updated in place.
                            var summary_log = summary.a_item_master_summary_log.FirstOrDefault(s => s.Date == cur_date && s.IsActive);

                            if (summary_log != null)
                            {
                                summary_log.Count = item == null ? 0 : item.TotalQty;
                                summary_log.UpdatedDate = DateTime.Now;
                            }
                            else
                            {
                                if (item != null)
                                {
                                    if (item.TotalQty > 0)
                                    {
                                        var lastSummaryLog =
                                        summary.a_item_master_summary_log.Any() ?
                                        summary.a_item_master_summary_log.OrderByDescending(s => s.ItemMasterSummaryId).FirstOrDefault() : null;

                                        // Count can read TotalQty directly here, because item was
                                        // already checked as non-null and positive.
                                        summary_log = new a_item_master_summary_log
                                        {
                                            Date = cur_date,
                                            Count = item.TotalQty,
                                            BFFromDate = lastSummaryLog?.Date,
                                            BFCount = lastSummaryLog != null ? lastSummaryLog.Count : 0,
                                            IsActive = true,
                                            CreatedDate = DateTime.Now
                                        };

                                        summary.a_item_master_summary_log.Add(summary_log);

                                    }
                                }
                            }

                            // Collected for the company-level merge, whether loaded or new.
                            master_summaryList.Add(summary);
                        }

                    }
                    #endregion
                    #region bulk

                    // Each level merges only when its list has rows. AlsoBulkMerge then merges the
                    // logs of each summary after the parent merge, once the after action has set
                    // their parent ids. That includes the loaded newest log, which is written back
                    // unchanged when it was not today's.
                    if (warehouseList.Count > 0)
                    {
                        context.BulkMerge(warehouseList)
                           .AlsoBulkMerge(s => s.a_warehouse_summary_log);
                    }

                    // Levels are written in order: warehouse, zone, bin, item master. Nothing here
                    // wraps them in a transaction, so a failure in a later level leaves the
                    // earlier merges and the print queue in place.
                    if (zoneList.Count > 0)
                    {
                        context.BulkMerge(zoneList)
                           .AlsoBulkMerge(s => s.a_zone_summary_log);
                    }

                    if (binList.Count > 0)
                    {
                        // Bin summaries and their logs are merged after zone ones.
                        context.BulkMerge(binList)
                           .AlsoBulkMerge(s => s.a_bin_summary_log);
                    }

                    if (master_summaryList.Count > 0)
                    {
                        // Company-level summaries and their logs are merged last.
                        context.BulkMerge(master_summaryList)
                          .AlsoBulkMerge(s => s.a_item_master_summary_log);
                    }

                    #endregion
                }
            }
            catch (Exception ex)
            {

                // The exception text is collected into this local list and the exception is then
                // passed on to the caller. A failure partway through still leaves earlier bulk
                // writes, such as the print queue, in place.
                List<string> logs = new List<string>();

                logs.Add(LogHelper.GetExceptionMessage(ex));
                // Rethrows the same exception with its stack trace; the finally block still runs
                // first.
                throw;
            }
            finally
            {
                // Runs after both success and failure. An open connection is closed and disposed,
                // so the caller cannot reuse it afterward; a connection that is not open at this
                // point is left as it is.
                if (connection != null && connection.State == System.Data.ConnectionState.Open)
                {
                    connection.Close();
                    connection.Dispose();
                }
            }      
        }

    }
    
}

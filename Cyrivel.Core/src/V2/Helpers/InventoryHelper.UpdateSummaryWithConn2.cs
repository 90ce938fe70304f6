/*
 * Recomputes on-hand stock counts per item at three levels (warehouse, zone and bin) for the item
 * and bin pairs named in the input, and keeps one dated log row per summary. It loads base units
 * of measure, sums qualifying serial quantities per level, and loads the existing active
 * summaries, each joined to its newest log row. For each level it updates existing summary counts
 * or creates a summary when the quantity is positive, then updates today's log row or appends one
 * that carries forward the previous row's date and count. Warehouse, zone and bin rows are then
 * bulk-merged in that order, and AfterAction hooks copy generated summary ids into the child log
 * rows before those rows are merged. Exceptions are logged and not rethrown.
 */
using Cyrivel.Core.V2.Models;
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
        public static void UpdateSummaryWithConn2(IEnumerable<SummaryModel> summaries, int compId, DbConnection connection)
        {
            // An empty input returns before any query runs. The input sequence is enumerated again
            // by every query and loop below, so it should be a collection that can be enumerated
            // more than once.
            if (summaries.ToList().Count == 0) return;
            var logHelper = new LogHelper();
            try
            {
                var conn = connection;
                using (DapperPlusContext dc = new DapperPlusContext(conn))
                {
                    // Captured once as midnight of today, so the lookup of today's log and the
                    // Date of new log rows agree at all three levels. UpdatedDate and CreatedDate
                    // use DateTime.Now and keep the time of day.
                    var cur_date = DateTime.Today;
                    // Identity marks WarehouseSummaryId as generated, and Ignore keeps the log
                    // collection out of the column mapping. After a merge or insert, the hook
                    // stamps the new or matched id onto every child log, so the later
                    // AlsoBulkMerge writes log rows with the right parent key. ToList copies only
                    // the references, so ForEach changes the real log objects.
                    dc.Entity<a_warehouse_summary>().Table("a_warehouse_summary").Identity(e => e.WarehouseSummaryId)
                        .Ignore(e => e.a_warehouse_summary_log).AfterAction((ActionType, x) =>
                            {
                                if(ActionType == DapperPlusActionKind.Merge || ActionType == DapperPlusActionKind.Insert)
                                {
                                    x.a_warehouse_summary_log.ToList().ForEach(s =>
                                    {
                                        s.WarehouseSummaryId = x.WarehouseSummaryId;
                                    });
                                }
                            });
                    // Same mapping and id propagation as the warehouse level, for zone summaries
                    // and their logs.
                    dc.Entity<a_zone_summary>().Table("a_zone_summary").Identity(e => e.ZoneSummaryId)
                        .Ignore(e => e.a_zone_summary_log).AfterAction((ActionType, x) =>
                        {
                            if (ActionType == DapperPlusActionKind.Merge || ActionType == DapperPlusActionKind.Insert)
                            {
                                x.a_zone_summary_log.ToList().ForEach(s =>
                                {
                                    s.ZoneSummaryId = x.ZoneSummaryId;
                                });
                            }
                        });
                    // Same mapping and id propagation, for bin summaries and their logs.
                    dc.Entity<a_bin_summary>().Table("a_bin_summary").Identity(e => e.BinSummaryId)
                        .Ignore(e => e.a_bin_summary_log).AfterAction((ActionType, x) =>
                        {
                            if (ActionType == DapperPlusActionKind.Merge || ActionType == DapperPlusActionKind.Insert)
                            {
                                x.a_bin_summary_log.ToList().ForEach(s =>
                                {
                                    s.BinSummaryId = x.BinSummaryId;
                                });
                            }                            
                        });
                    // These collect only summaries that already exist or were just created. A pair
                    // with no summary and no positive quantity never reaches them, so nothing is
                    // written for it.
                    var warehouses = new List<a_warehouse_summary>();
                    var zones = new List<a_zone_summary>();
                    var bins = new List<a_bin_summary>();
                    // Reduces the input to one entry per (item, warehouse). For example, item 5 in
                    // two bins of warehouse 1 gives a single entry whose Bin is used only for its
                    // warehouse id. Bin.a_zone must be loaded; a null throws here and ends in the
                    // catch block.
                    var distinctBinsWarehouse = summaries.GroupBy(x => new { x.ItemMasterId, x.Bin.a_zone.WarehouseId })
                        .Select(f => new SummaryModel()
                        {
                            Bin = f.FirstOrDefault().Bin,
                            ItemMasterId = f.FirstOrDefault().ItemMasterId
                        }).ToList();
                    // One entry per (item, zone), built the same way as the warehouse list.
                    var distinctBinsZone = summaries.GroupBy(x => new { x.ItemMasterId, x.Bin.ZoneId })
                               .Select(f => new SummaryModel()
                               {
                                   Bin = f.FirstOrDefault().Bin,
                                   ItemMasterId = f.FirstOrDefault().ItemMasterId
                               }).ToList();

                    // Active base units for the input items. A new summary takes its ItemUomId
                    // from here and falls back to 1 when the item has none.
                    var itemUoms = conn.Query<a_item_uom>(
                        "select * from a_item_uom where ItemMasterId in @ItemMasterIds && IsBase && IsActive",
                        new { ItemMasterIds = summaries.Select(x => x.ItemMasterId) }
                        ).ToList();

                    // Serial rows count only when active, received and not issued, disposed,
                    // written off, sold or a pallet. The item and warehouse IN lists are applied
                    // independently, so rows for item and warehouse combinations outside the input
                    // can come back. The later lookups match exact pairs, so those rows go unused.
                    string sql = "select a.ItemMasterId, a.Qty, c.WarehouseId ";

                    sql += "from a_item_serial a ";
                    sql += "inner join a_bin b on a.BinId = b.BinId ";
                    sql += "inner join a_zone c on b.ZoneId = c.ZoneId ";
                    sql += "where a.ItemMasterId in @ItemMasterIds and c.WarehouseId in @WarehouseIds ";
                    sql += "and a.IsActive and IsReceived and not IsIssued ";
                    sql += "and not IsDisposed and not IsWriteOff and not IsSold and not IsPallet";

                    // Sums Qty in memory per (warehouse, item). For example, serial rows of 3 and
                    // 4 for item 5 in warehouse 1 become one entry with TotalQty 7. A pair with no
                    // qualifying serials gets no entry at all.
                    var itemSerialGrpsWarehouse = conn.Query<InventorySummaryModel>(
                        sql, new
                        {
                            ItemMasterIds = summaries.Select(x => x.ItemMasterId),
                            WarehouseIds = summaries.Select(x => x.Bin.a_zone.WarehouseId)
                        }
                    ).ToList().GroupBy(x => new
                    {
                        x.WarehouseId,
                        x.ItemMasterId
                    }).Select(grp => new InventorySummaryModel()
                    {
                        TotalQty = grp.Sum(d => d.Qty),
                        ItemMasterId = grp.FirstOrDefault().ItemMasterId,
                        WarehouseId = grp.FirstOrDefault().WarehouseId
                    }
                    ).ToList();

                    // Zone totals need only the bin join, because ZoneId is on a_bin. The filters
                    // match the warehouse query.
                    sql = "select a.ItemMasterId, a.Qty, b.ZoneId ";
                    sql += "from a_item_serial a ";
                    sql += "inner join a_bin b on a.BinId = b.BinId ";
                    sql += "where a.ItemMasterId in @ItemMasterIds and b.ZoneId in @ZoneIds ";
                    sql += "and a.IsActive and IsReceived and not IsIssued ";
                    sql += "and not IsDisposed and not IsWriteOff and not IsSold and not IsPallet";

                    var itemSerialGrpsZone = conn.Query<InventorySummaryModel>(
                        sql, new
                        {
                            ItemMasterIds = summaries.Select(x => x.ItemMasterId),
                            ZoneIds = summaries.Select(x => x.Bin.ZoneId)
                        }
                    ).ToList().GroupBy(x => new
                    {
                        x.ZoneId,
                        x.ItemMasterId
                    }).Select(grp => new InventorySummaryModel()
                    {
                        TotalQty = grp.Sum(d => d.Qty),
                        ItemMasterId = grp.FirstOrDefault().ItemMasterId,
                        ZoneId = grp.FirstOrDefault().ZoneId
                    }
                    ).ToList();

                    // Bins
                    sql = "select ItemMasterId, Qty, BinId ";
                    // Bin totals read a_item_serial alone, because each serial row carries its
                    // BinId.
                    sql += "from a_item_serial ";
                    sql += "where ItemMasterId in @ItemMasterIds and BinId in @BinIds ";
                    sql += "and IsActive and IsReceived and not IsIssued ";
                    sql += "and not IsDisposed and not IsWriteOff and not IsSold and not IsPallet";

                    // Sums per (bin, item), the same way as the other two levels.
                    var itemSerialGrpsBins = conn.Query<InventorySummaryModel>(
                        sql, new
                        {
                            ItemMasterIds = summaries.Select(x => x.ItemMasterId),
                            BinIds = summaries.Select(x => x.Bin.BinId)
                        }
                    ).ToList().GroupBy(x => new
                    {
                        x.BinId,
                        x.ItemMasterId
                    }).Select(grp => new InventorySummaryModel()
                    {
                        TotalQty = grp.Sum(d => d.Qty),
                        ItemMasterId = grp.FirstOrDefault().ItemMasterId,
                        BinId = grp.FirstOrDefault().BinId
                    }
                    ).ToList();

                    // The correlated subquery joins each active summary to only its highest-id log
                    // row. Dapper splits columns at WarehouseSummaryLogId, and the mapper gives
                    // each summary a new one-element log list. Because of the inner join, a
                    // summary with no log rows is not returned and is handled below as if it were
                    // missing.
                    var warehouseSummaries = conn.Query<a_warehouse_summary, a_warehouse_summary_log, a_warehouse_summary>(
                        "select * from a_warehouse_summary a " +
                        "inner join a_warehouse_summary_log b on b.WarehouseSummaryLogId = " +
                        "(select c.WarehouseSummaryLogId from a_warehouse_summary_log c " +
                        "where a.WarehouseSummaryId = c.WarehouseSummaryId " +
                        "order by c.WarehouseSummaryLogId desc limit 1) " +
                        "where a.ItemMasterId in @ItemMasterIds and a.WarehouseId in @WarehouseIds and a.IsActive",
                        (summary, summary_log) => { summary.a_warehouse_summary_log = new List<a_warehouse_summary_log>(); summary.a_warehouse_summary_log.Add(summary_log); return summary; },
                        new
                        {
                            ItemMasterIds = summaries.Select(x => x.ItemMasterId),
                            WarehouseIds = summaries.Select(x => x.Bin.a_zone.WarehouseId)
                        }, splitOn: "WarehouseSummaryLogId"
                    ).ToList();

                    // Zone summaries, each with its newest log row, loaded the same way.
                    var zoneSummaries = conn.Query<a_zone_summary, a_zone_summary_log, a_zone_summary>(
                        "select * from a_zone_summary a " +
                        "inner join a_zone_summary_log b on b.ZoneSummaryLogId = " +
                        "(select c.ZoneSummaryLogId from a_zone_summary_log c " +
                        "where a.ZoneSummaryId = c.ZoneSummaryId " +
                        "order by c.ZoneSummaryLogId desc limit 1) " +
                        "where a.ItemMasterId in @ItemMasterIds and a.ZoneId in @ZoneIds and a.IsActive",
                        (summary, summary_log) => { summary.a_zone_summary_log = new List<a_zone_summary_log>(); summary.a_zone_summary_log.Add(summary_log); return summary; },
                        new
                        {
                            ItemMasterIds = summaries.Select(x => x.ItemMasterId),
                            ZoneIds = summaries.Select(x => x.Bin.ZoneId)
                        }, splitOn: "ZoneSummaryLogId"
                    ).ToList();

                    // Bin summaries, each with its newest log row, loaded the same way.
                    var binSummaries = conn.Query<a_bin_summary, a_bin_summary_log, a_bin_summary>(
                        "select * from a_bin_summary a " +
                        "inner join a_bin_summary_log b on b.BinSummaryLogId = " +
                        "(select c.BinSummaryLogId from a_bin_summary_log c " +
                        "where a.BinSummaryId = c.BinSummaryId " +
                        "order by c.BinSummaryLogId desc limit 1) " +
                        "where a.ItemMasterId in @ItemMasterIds and a.BinId in @BinIds and a.IsActive",
                        (summary, summary_log) => { summary.a_bin_summary_log = new List<a_bin_summary_log>(); summary.a_bin_summary_log.Add(summary_log); return summary; },
                        new
                        {
                            ItemMasterIds = summaries.Select(x => x.ItemMasterId),
                            BinIds = summaries.Select(x => x.Bin.BinId)
                        }, splitOn: "BinSummaryLogId"
                    ).ToList();

                    foreach (var model in distinctBinsWarehouse)
                    {
                        // Matches by exact item and warehouse id. A null ItemMasterId compares
                        // equal only to another null.
                        var summaryItem = warehouseSummaries.FirstOrDefault(x => x.ItemMasterId == model.ItemMasterId && x.WarehouseId == model.Bin.a_zone.WarehouseId);
                        var childItem = itemSerialGrpsWarehouse.FirstOrDefault(x => x.ItemMasterId == model.ItemMasterId && x.WarehouseId == model.Bin.a_zone.WarehouseId);
                        if (summaryItem != null)
                        {
                            // An existing summary always takes the current total, and drops to 0
                            // when no qualifying serials remain; the row is kept and merged rather
                            // than removed.
                            summaryItem.Count = childItem == null ? 0 : childItem.TotalQty;
                            summaryItem.UpdatedDate = DateTime.Now;
                        }
                        else
                        {
                            // A summary is created only for a positive total, so zero stock never
                            // adds a new warehouse row.
                            if (childItem != null && childItem.TotalQty > 0)
                            {
                                // ItemMasterId.Value throws for a null item id, which is caught
                                // below.
                                summaryItem = new a_warehouse_summary()
                                {
                                    WarehouseId = model.Bin.a_zone.WarehouseId,
                                    ItemMasterId = model.ItemMasterId.Value,
                                    ItemUomId = itemUoms.Any(s => s.ItemMasterId == model.ItemMasterId.Value) ? itemUoms.FirstOrDefault(s => s.ItemMasterId == model.ItemMasterId.Value).ItemUomId : 1,
                                    Count = childItem.TotalQty,
                                    IsActive = true,
                                    CreatedDate = DateTime.Now
                                };
                            }
                        }

                        if (summaryItem != null)
                        {
                            // Loaded summaries hold only their newest log, so this finds a row
                            // only when that newest row is dated today and active. Today's row is
                            // then overwritten in place, possibly with 0.
                            var summary_log = summaryItem.a_warehouse_summary_log.FirstOrDefault(s => s.Date == cur_date && s.IsActive);
                            if (summary_log != null)
                            {
                                summary_log.Count = childItem == null ? 0 : childItem.TotalQty;
                                summary_log.UpdatedDate = DateTime.Now;
                            }
                            else
                            {
                                // A new log row is appended only for a positive total. A summary
                                // whose count fell to 0 gets no new row for today.
                                if (childItem != null && childItem.TotalQty > 0)
                                {
                                    // The newest existing log becomes the brought-forward source.
                                    // For example, if yesterday's row has Count 10 and today's
                                    // total is 7, the new row has Count 7, BFCount 10 and
                                    // BFFromDate yesterday. With no prior log, BFCount is 0 and
                                    // BFFromDate is null.
                                    var prevSummaryLog = summaryItem.a_warehouse_summary_log.Any() ?
                                    summaryItem.a_warehouse_summary_log.OrderByDescending(s => s.WarehouseSummaryLogId).FirstOrDefault() : null;
                                    summary_log = new a_warehouse_summary_log()
                                    {
                                        Count = childItem == null ? 0 : childItem.TotalQty,
                                        BFFromDate = prevSummaryLog?.Date,
                                        Date = cur_date,
                                        BFCount = prevSummaryLog != null ? prevSummaryLog.Count : 0,
                                        IsActive = true,
                                        CreatedDate = DateTime.Now
                                    };

                                    summaryItem.a_warehouse_summary_log.Add(summary_log);
                                }
                            }
                            // Added whether or not its log changed, so an updated count is still
                            // merged.
                            warehouses.Add(summaryItem);
                        }
                    }
                    // Zone pass: the same update-or-create rules as the warehouse pass, keyed by
                    // (item, zone).
                    foreach (var model in distinctBinsZone)
                    {

                        var zoneItem = zoneSummaries.FirstOrDefault(x => x.ItemMasterId == model.ItemMasterId && x.ZoneId == model.Bin.ZoneId);
                        var itemMasterGrp = itemSerialGrpsZone.FirstOrDefault(x => x.ItemMasterId == model.ItemMasterId && x.ZoneId == model.Bin.ZoneId);
                        if (zoneItem != null)
                        {
                            // Existing zone summary takes the current zone total, or 0 when none
                            // remains.
                            zoneItem.Count = itemMasterGrp == null ? 0 : itemMasterGrp.TotalQty;
                            zoneItem.UpdatedDate = DateTime.Now;
                        }
                        else
                        {
                            // New zone summaries are created only for a positive total.
                            if (itemMasterGrp != null && itemMasterGrp.TotalQty > 0)
                            {
                                zoneItem = new a_zone_summary()
                                {
                                    ZoneId = model.Bin.ZoneId,
                                    ItemMasterId = model.ItemMasterId.Value,
                                    ItemUomId = itemUoms.Any(s => s.ItemMasterId == model.ItemMasterId.Value) ? itemUoms.FirstOrDefault(s => s.ItemMasterId == model.ItemMasterId.Value).ItemUomId : 1,
                                    Count = itemMasterGrp.TotalQty,
                                    IsActive = true,
                                    CreatedDate = DateTime.Now
                                };
                            }
                        }
                        if (zoneItem != null)
                        {
                            // Matches only when the single loaded log row is today's and active.
                            var summary_log = zoneItem.a_zone_summary_log.FirstOrDefault(s => s.Date == cur_date && s.IsActive);
                            if (summary_log != null)
                            {
                                summary_log.Count = itemMasterGrp == null ? 0 : itemMasterGrp.TotalQty;
                                summary_log.UpdatedDate = DateTime.Now;
                            }
                            else
                            {
                                if (itemMasterGrp != null && itemMasterGrp.TotalQty > 0)
                                {
                                    // The newest prior log supplies the brought-forward date and
                                    // count, or null and 0 when none exists.
                                    var prevSummaryLog = zoneItem.a_zone_summary_log.Any() ?
                                    zoneItem.a_zone_summary_log.OrderByDescending(s => s.ZoneSummaryLogId).FirstOrDefault() : null;
                                    summary_log = new a_zone_summary_log()
                                    {
                                        Count = itemMasterGrp == null ? 0 : itemMasterGrp.TotalQty,
                                        BFFromDate = prevSummaryLog?.Date,
                                        Date = cur_date,
                                        BFCount = prevSummaryLog != null ? prevSummaryLog.Count : 0,
                                        IsActive = true,
                                        CreatedDate = DateTime.Now
                                    };
                                    zoneItem.a_zone_summary_log.Add(summary_log);
                                }
                            }
                            // Queued for the zone merge whether or not the log changed.
                            zones.Add(zoneItem);
                        }
                    }
                    // Bin pass walks every input entry directly, with no de-duplication step,
                    // matching by (item, bin).
                    foreach (var model in summaries)
                    {

                        var binItem = binSummaries.FirstOrDefault(x => x.ItemMasterId == model.ItemMasterId && x.BinId == model.Bin.BinId);
                        var itemMasterGrp = itemSerialGrpsBins.FirstOrDefault(x => x.ItemMasterId == model.ItemMasterId && x.BinId == model.Bin.BinId);
                        if (binItem != null)
                        {
                            // Existing bin summary takes the current bin total, or 0.
                            binItem.Count = itemMasterGrp == null ? 0 : itemMasterGrp.TotalQty;
                            binItem.UpdatedDate = DateTime.Now;
                        }
                        else
                        {
                            // New bin summaries are created only for a positive total.
                            if (itemMasterGrp != null && itemMasterGrp.TotalQty > 0)
                            {
                                binItem = new a_bin_summary()
                                {
                                    BinId = model.Bin.BinId,
                                    ItemMasterId = model.ItemMasterId.Value,
                                    ItemUomId = itemUoms.Any(s => s.ItemMasterId == model.ItemMasterId.Value) ? itemUoms.FirstOrDefault(s => s.ItemMasterId == model.ItemMasterId.Value).ItemUomId : 1,
                                    Count = itemMasterGrp.TotalQty,
                                    IsActive = true,
                                    CreatedDate = DateTime.Now
                                };
                            }
                        }
                        if (binItem != null)
                        {
                            // Updates today's row in place when the newest loaded log is today's
                            // and active.
                            var summary_log = binItem.a_bin_summary_log.FirstOrDefault(s => s.Date == cur_date && s.IsActive);
                            if (summary_log != null)
                            {
                                summary_log.Count = itemMasterGrp == null ? 0 : itemMasterGrp.TotalQty;
                                summary_log.UpdatedDate = DateTime.Now;
                            }
                            else
                            {
                                if (itemMasterGrp != null && itemMasterGrp.TotalQty > 0)
                                {
                                    // Carries forward the newest prior bin log's date and count
                                    // into the new row.
                                    var prevSummaryLog = binItem.a_bin_summary_log.Any() ?
                                              binItem.a_bin_summary_log.OrderByDescending(s => s.BinSummaryLogId).FirstOrDefault() : null;
                                    summary_log = new a_bin_summary_log()
                                    {
                                        Count = itemMasterGrp == null ? 0 : itemMasterGrp.TotalQty,
                                        BFFromDate = prevSummaryLog?.Date,
                                        Date = cur_date,
                                        BFCount = prevSummaryLog != null ? prevSummaryLog.Count : 0,
                                        IsActive = true,
                                        CreatedDate = DateTime.Now
                                    };
                                    binItem.a_bin_summary_log.Add(summary_log);
                                }
                            }
                            // Queued for the bin merge along with its log rows.
                            bins.Add(binItem);
                        }
                    }
                    // Empty lists are skipped. Each BulkMerge fires the AfterAction hook first, so
                    // log rows already hold their parent id when AlsoBulkMerge writes them.
                    // Warehouse rows go first, then zone, then bin.
                    if (warehouses.Count > 0)
                    {
                        dc.BulkMerge(warehouses).AlsoBulkMerge(s => s.a_warehouse_summary_log);
                    }
                    if (zones.Count > 0)
                    {
                        dc.BulkMerge(zones).AlsoBulkMerge(s => s.a_zone_summary_log);
                    }
                    if (bins.Count > 0)
                    {
                        dc.BulkMerge(bins).AlsoBulkMerge(s => s.a_bin_summary_log);
                    }
                }                
            }
            catch (Exception ex)
            {
                // Any failure, including a null Bin or zone or a failed merge, is logged under
                // "UpdateSummary" and swallowed, so the caller gets no signal. This method starts
                // no transaction, so merges that finished before the failure stay written.
                var lines = new List<string> { LogHelper.GetExceptionMessage(ex) };
                logHelper.Log("UpdateSummary", lines);
            }
        }
    }
}

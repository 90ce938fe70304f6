/*
 * Keeps running stock counts for an item at four levels (warehouse, zone, bin and company item
 * master), each with a per-day log, and adds each incoming quantity to all four. For every summary
 * entry, the method reads the active summary row and its log rows at each level through a Dapper
 * multi-mapped join. It folds the joined rows back into one parent with its logs, then adds the
 * quantity to the parent count and to today's log, or starts a new log that brings the last
 * closing count forward. Z.Dapper.Plus then bulk merges the parents and their logs, using mappings
 * set up first so that generated parent ids are copied into the logs before the logs are written.
 * Each entry is fully written before the next one is read.
 */
using Cyrivel.Core.V2.DeadlockResilience;
using Cyrivel.Data.Model;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Core.V2.Models;
using Dapper;
using Z.Dapper.Plus;

namespace Cyrivel.Core.V2.Helpers
{
    public partial class InventoryHelper
    {
        /// <summary>
        /// Processes entries in list order, with one set of reads and one merge per entry. compId
        /// selects the company-level item summary and is stored on new ones.
        /// </summary>
        public async Task Updatesummary(List<SummaryModel> summaries, int compId)
        {
            // Any exception, such as a null Bin or Bin.a_zone, ends the loop and is discarded
            // here. Entries merged before it stay written, later entries are not processed, and
            // the caller sees a normally completed task.
            try
            {
                // The Entity Framework context is created only to get its connection. All reads
                // and writes below go through that connection with Dapper and Dapper Plus, and it
                // is disposed when this block ends.
                using (var dbcon = new CyrivelDataEntities().Database.Connection)
                {
                    // BeginTransaction further down requires an open connection, and keeping it
                    // open lets every query and merge in the loop reuse it.
                    DapperExtensions.pipeline.Execute(() =>
                    {
                        // Ensure connection is open before using Dapper
                        if (dbcon.State != ConnectionState.Open)
                        {
                            dbcon.Open();
                        }
                    });
                    // The mappings configured on this context below apply to the BulkMerge calls
                    // made through it.
                    var context = new DapperPlusContext(dbcon);
                    // Taken once, so every log matched or created in this call uses the same date
                    // even if the call runs past midnight. UpdatedDate and CreatedDate use the
                    // current time instead.
                    var cur_date = DateTime.Today;

                    // Maps the warehouse summary with WarehouseSummaryId as the generated key and
                    // ignores the log collection so it is not mapped as a column. After a merge,
                    // the hook copies the parent's key onto each log, which lets AlsoBulkMerge
                    // write new logs against a newly inserted parent.
                    context.Entity<a_warehouse_summary>()
                        .Table("a_warehouse_summary")
                        .Identity(x => x.WarehouseSummaryId)
                        .Ignore(x => x.a_warehouse_summary_log)
                        .AfterAction((ActionType, x) =>
                        {
                            // For an existing parent the logs already carry this key, so copying
                            // it again leaves them unchanged.
                            if (ActionType == DapperPlusActionKind.Insert ||
                                ActionType == DapperPlusActionKind.Merge)
                            {
                                x.a_warehouse_summary_log.ToList().ForEach(s =>
                                {
                                    s.WarehouseSummaryId = x.WarehouseSummaryId;
                                });
                            }
                        });

                    // Same table mapping and key-copying hook as the warehouse summary, for zone
                    // summaries and their logs.
                    context.Entity<a_zone_summary>()
                        .Table("a_zone_summary")
                        .Identity(x => x.ZoneSummaryId)
                        .Ignore(x => x.a_zone_summary_log)
                        .AfterAction((ActionType, x) =>
                        {
                            if (ActionType == DapperPlusActionKind.Insert ||
                                ActionType == DapperPlusActionKind.Merge)
                            {
                                x.a_zone_summary_log.ToList().ForEach(s =>
                                {
                                    s.ZoneSummaryId = x.ZoneSummaryId;
                                });
                            }
                        });

                    // Same table mapping and key-copying hook, for bin summaries and their logs.
                    context.Entity<a_bin_summary>()
                        .Table("a_bin_summary")
                        .Identity(x => x.BinSummaryId)
                        .Ignore(x => x.a_bin_summary_log)
                        .AfterAction((ActionType, x) =>
                        {
                            if (ActionType == DapperPlusActionKind.Insert ||
                                ActionType == DapperPlusActionKind.Merge)
                            {
                                x.a_bin_summary_log.ToList().ForEach(s =>
                                {
                                    s.BinSummaryId = x.BinSummaryId;
                                });
                            }
                        });

                    // Same table mapping and key-copying hook, for item master summaries and their
                    // logs.
                    context.Entity<a_item_master_summary>()
                        .Table("a_item_master_summary")
                        .Identity(x => x.ItemMasterSummaryId)
                        .Ignore(x => x.a_item_master_summary_log)
                        .AfterAction((ActionType, x) =>
                        {
                            if (ActionType == DapperPlusActionKind.Insert ||
                                ActionType == DapperPlusActionKind.Merge)
                            {
                                x.a_item_master_summary_log.ToList().ForEach(s =>
                                {
                                    s.ItemMasterSummaryId = x.ItemMasterSummaryId;
                                });
                            }
                        });

                    // These lists are handed to BulkMerge. Each holds at most one row, because all
                    // four are cleared after every entry's merge.
                    var dapper_warehouse_summary = new List<a_warehouse_summary>();
                    var dapper_zone_summary = new List<a_zone_summary>();
                    var dapper_bin_summary = new List<a_bin_summary>();
                    var dapper_item_summary = new List<a_item_master_summary>();

                    // Because each entry is merged before the next is read, a later entry for the
                    // same item and location finds the summary and log written by an earlier one
                    // and adds to them.
                    foreach (var summary in summaries)
                    {
                        // The inner join returns one row per log of the active summary for this
                        // item and warehouse, so only summaries with at least one log are found.
                        // Dapper splits each row at WarehouseSummaryLogId: earlier columns fill
                        // the summary and later ones fill the log, and the mapper gives each
                        // summary object a one-item log list.
                        var ws = dbcon.Query<a_warehouse_summary, a_warehouse_summary_log, a_warehouse_summary>(
                            "select * from a_warehouse_summary a inner join a_warehouse_summary_log b on a.WarehouseSummaryId = b.WarehouseSummaryId where a.ItemMasterId = @ItemMasterId and a.WarehouseId = @WarehouseId and a.IsActive",
                            (f, summary_log) =>
                            {
                                f.a_warehouse_summary_log = new List<a_warehouse_summary_log>();
                                f.a_warehouse_summary_log.Add(summary_log);

                                return f;
                            }, new
                            {
                                ItemMasterId = summary.ItemMasterId,
                                WarehouseId = summary.Bin.a_zone.WarehouseId
                            }, null, true, "WarehouseSummaryLogId").ToList();


                        // Same join, split and one-log mapping as the warehouse query, filtered by
                        // the bin's ZoneId.
                        var zone = dbcon.Query<a_zone_summary, a_zone_summary_log, a_zone_summary>(
                            "select * from a_zone_summary a inner join a_zone_summary_log b on a.ZoneSummaryId = b.ZoneSummaryId where a.ItemMasterId = @ItemMasterId and a.ZoneId = @ZoneId and a.IsActive",
                            (u, summary_log) =>
                            {
                                u.a_zone_summary_log = new List<a_zone_summary_log>();
                                u.a_zone_summary_log.Add(summary_log);

                                return u;
                            }, new
                            {
                                ItemMasterId = summary.ItemMasterId,
                                ZoneId = summary.Bin.ZoneId
                            }, null, true, "ZoneSummaryLogId").ToList();

                        // Same join, split and one-log mapping, filtered by the bin's BinId.
                        var bin = dbcon.Query<a_bin_summary, a_bin_summary_log, a_bin_summary>(
                            "select * from a_bin_summary a inner join a_bin_summary_log b on a.BinSummaryId = b.BinSummaryId where a.ItemMasterId = @ItemMasterId and a.BinId = @BinId and a.IsActive",
                            (v, summary_log) =>
                            {
                                v.a_bin_summary_log = new List<a_bin_summary_log>();
                                v.a_bin_summary_log.Add(summary_log);

                                return v;
                            }, new
                            {
                                ItemMasterId = summary.ItemMasterId,
                                BinId = summary.Bin.BinId
                            }, null, true, "BinSummaryLogId").ToList();

                        // The item-level summary is filtered by company through compId rather than
                        // by a location.
                        var item = dbcon.Query<a_item_master_summary, a_item_master_summary_log, a_item_master_summary>(
                            "select * from a_item_master_summary a inner join a_item_master_summary_log b on a.ItemMasterSummaryId = b.ItemMasterSummaryId where a.ItemMasterId = @ItemMasterId and a.CompanyId = @CompId and a.IsActive",
                            (y, summary_log) =>
                            {
                                y.a_item_master_summary_log = new List<a_item_master_summary_log>();
                                y.a_item_master_summary_log.Add(summary_log);

                                return y;
                            }, new
                            {
                                ItemMasterId = summary.ItemMasterId,
                                CompId = compId
                            }, null, true, "ItemMasterSummaryLogId").ToList();

                        // A summary with three logs arrives as three objects holding one log each.
                        // Grouping by WarehouseSummaryId keeps the first object and gathers all
                        // three logs onto it; Single holds because the mapper gave each object
                        // exactly one log. With no rows, ws_row is null, and if several summaries
                        // match, only the first group is used.
                        var ws_row = ws.GroupBy(x => x.WarehouseSummaryId).Select(g =>
                        {
                            var grouped = g.First();
                            grouped.a_warehouse_summary_log = g.Select(p => p.a_warehouse_summary_log.Single()).ToList();
                            return grouped;
                        }).FirstOrDefault();

                        // Same regrouping as ws_row, giving one zone summary with all its logs, or
                        // null.
                        var zone_row = zone.GroupBy(x => x.ZoneSummaryId).Select(g =>
                        {
                            var grouped = g.First();
                            grouped.a_zone_summary_log = g.Select(p => p.a_zone_summary_log.Single())
                                .ToList();
                            return grouped;
                        }).FirstOrDefault();

                        // Same regrouping, giving one bin summary with all its logs, or null.
                        var bin_row = bin.GroupBy(x => x.BinSummaryId).Select(g =>
                        {
                            var grouped = g.First();
                            grouped.a_bin_summary_log = g.Select(p => p.a_bin_summary_log.Single()).ToList();
                            return grouped;
                        }).FirstOrDefault();

                        // Same regrouping, giving one item master summary with all its logs, or
                        // null.
                        var item_row = item.GroupBy(x => x.ItemMasterSummaryId).Select(g =>
                        {
                            var grouped = g.First();
                            grouped.a_item_master_summary_log = g.Select(p => p.a_item_master_summary_log.Single())
                                .ToList();
                            return grouped;
                        }).FirstOrDefault();

                        // These base unit rows are used only when a new summary row has to be
                        // built below.
                        var uom = dbcon.Query<a_item_uom>(
                            "select * from a_item_uom where ItemMasterId = @ItemMasterId && IsBase && IsActive",
                            new { ItemMasterId = summary.ItemMasterId }).ToList();

                        #region Warehouse

                        // An existing summary keeps a running total: a Count of 100 with TotalQty
                        // 5 becomes 105.
                        if (ws_row != null)
                        {
                            ws_row.Count = ws_row.Count + summary.TotalQty;
                            ws_row.UpdatedDate = DateTime.Now;
                        }
                        else
                        {
                            // A new summary takes the ItemUomId of the first base unit row when
                            // one exists for this item, and 1 otherwise. Its Count starts at
                            // TotalQty, and its key is left for the database to generate during
                            // the merge.
                            ws_row = new a_warehouse_summary()
                            {
                                WarehouseId = summary.Bin.a_zone.WarehouseId,
                                ItemMasterId = summary.ItemMasterId.Value,
                                ItemUomId = uom.Any(s => s.ItemMasterId == summary.ItemMasterId.Value)
                                    ? uom.FirstOrDefault().ItemUomId
                                    : 1,
                                Count = summary.TotalQty,
                                IsActive = true,
                                CreatedDate = DateTime.Now
                            };
                        }

                        // Only an active log dated today is added to; logs from earlier days are
                        // left unchanged.
                        var ws_row_log = ws_row.a_warehouse_summary_log
                            .FirstOrDefault(s => s.Date == cur_date && s.IsActive);
                        if (ws_row_log != null)
                        {
                            ws_row_log.Count = ws_row_log.Count + summary.TotalQty;
                            ws_row_log.UpdatedDate = DateTime.Now;
                        }
                        else
                        {
                            // The latest log is chosen by highest WarehouseSummaryLogId, not by
                            // latest Date.
                            var latest_record = ws_row.a_warehouse_summary_log.Any()
                                ? ws_row.a_warehouse_summary_log.OrderByDescending(s => s.WarehouseSummaryLogId)
                                    .First()
                                : null;
                            // The new day's entry starts from this movement alone and records the
                            // previous closing count (its BFCount plus its Count) as brought
                            // forward. For example, if the last log is dated the 3rd with BFCount
                            // 10 and Count 30 and TotalQty is 5, the new log has Count 5, BFCount
                            // 40 and BFFromDate the 3rd. With no earlier log, BFCount is 0 and
                            // BFFromDate is null.
                            ws_row_log = new a_warehouse_summary_log()
                            {
                                Date = cur_date,
                                Count = summary.TotalQty,
                                BFFromDate = latest_record?.Date,
                                BFCount = (latest_record?.BFCount ?? 0) + (latest_record?.Count ?? 0),
                                IsActive = true,
                                CreatedDate = DateTime.Now
                            };

                            // The new log has no parent key yet. The AfterAction hook sets it once
                            // the parent has been merged.
                            ws_row.a_warehouse_summary_log.Add(ws_row_log);
                        }

                        // Queued for this entry's merge; zone, bin and item master follow the same
                        // steps below.
                        dapper_warehouse_summary.Add(ws_row);

                        #endregion

                        #region Zone

                        // Same running-total update as the warehouse summary.
                        if (zone_row != null)
                        {
                            zone_row.Count = zone_row.Count + summary.TotalQty;
                            zone_row.UpdatedDate = DateTime.Now;
                        }
                        else
                        {
                            // Built the same way as a new warehouse summary, keyed by the bin's
                            // ZoneId.
                            zone_row = new a_zone_summary()
                            {
                                ZoneId = summary.Bin.ZoneId,
                                ItemMasterId = summary.ItemMasterId.Value,
                                ItemUomId = uom.Any(s => s.ItemMasterId == summary.ItemMasterId.Value)
                                    ? uom.FirstOrDefault().ItemUomId
                                    : 1,
                                Count = summary.TotalQty,
                                IsActive = true,
                                CreatedDate = DateTime.Now
                            };
                        }

                        // As at warehouse level, only today's active log is added to.
                        var zone_row_log = zone_row.a_zone_summary_log
                            .FirstOrDefault(s => s.Date == cur_date && s.IsActive);
                        if (zone_row_log != null)
                        {
                            zone_row_log.Count = zone_row_log.Count + summary.TotalQty;
                            zone_row_log.UpdatedDate = DateTime.Now;
                        }
                        else
                        {
                            // Uses the same brought-forward rule as the warehouse log, taking the
                            // log with the highest ZoneSummaryLogId as the previous close.
                            var latest_record = zone_row.a_zone_summary_log.Any()
                                ? zone_row.a_zone_summary_log.OrderByDescending(s => s.ZoneSummaryLogId).First()
                                : null;
                            zone_row_log = new a_zone_summary_log()
                            {
                                Date = cur_date,
                                Count = summary.TotalQty,
                                BFFromDate = latest_record?.Date,
                                BFCount = (latest_record?.BFCount ?? 0) + (latest_record?.Count ?? 0),
                                IsActive = true,
                                CreatedDate = DateTime.Now
                            };

                            // The hook sets this log's ZoneSummaryId after the parent merge.
                            zone_row.a_zone_summary_log.Add(zone_row_log);
                        }

                        dapper_zone_summary.Add(zone_row);

                        #endregion

                        #region Bin

                        // Same running-total update, for the bin.
                        if (bin_row != null)
                        {
                            bin_row.Count = bin_row.Count + summary.TotalQty;
                            bin_row.UpdatedDate = DateTime.Now;
                        }
                        else
                        {
                            // Built the same way as a new warehouse summary, keyed by BinId.
                            bin_row = new a_bin_summary()
                            {
                                BinId = summary.Bin.BinId,
                                ItemMasterId = summary.ItemMasterId.Value,
                                ItemUomId = uom.Any(s => s.ItemMasterId == summary.ItemMasterId.Value)
                                    ? uom.FirstOrDefault().ItemUomId
                                    : 1,
                                Count = summary.TotalQty,
                                IsActive = true,
                                CreatedDate = DateTime.Now
                            };
                        }

                        // Only today's active bin log is added to.
                        var bin_row_log = bin_row.a_bin_summary_log
                            .FirstOrDefault(s => s.Date == cur_date && s.IsActive);
                        if (bin_row_log != null)
                        {
                            bin_row_log.Count = bin_row_log.Count + summary.TotalQty;
                            bin_row_log.UpdatedDate = DateTime.Now;
                        }
                        else
                        {
                            // Uses the same brought-forward rule, taking the log with the highest
                            // BinSummaryLogId as the previous close.
                            var latest_record = bin_row.a_bin_summary_log.Any()
                                ? bin_row.a_bin_summary_log.OrderByDescending(s => s.BinSummaryLogId).First()
                                : null;
                            bin_row_log = new a_bin_summary_log()
                            {
                                Date = cur_date,
                                Count = summary.TotalQty,
                                BFFromDate = latest_record?.Date,
                                BFCount = (latest_record?.BFCount ?? 0) + (latest_record?.Count ?? 0),
                                IsActive = true,
                                CreatedDate = DateTime.Now
                            };

                            bin_row.a_bin_summary_log.Add(bin_row_log);
                        }

                        dapper_bin_summary.Add(bin_row);

                        #endregion

                        #region ItemMaster

                        // Same running-total update, for the company-wide item row.
                        if (item_row != null)
                        {
                            item_row.Count = item_row.Count + summary.TotalQty;
                            item_row.UpdatedDate = DateTime.Now;
                        }
                        else
                        {
                            // A new item master summary is tied to compId instead of a location,
                            // with its unit chosen as above.
                            item_row = new a_item_master_summary()
                            {
                                CompanyId = compId,
                                ItemMasterId = summary.ItemMasterId.Value,
                                ItemUomId = uom.Any(s => s.ItemMasterId == summary.ItemMasterId.Value)
                                    ? uom.FirstOrDefault().ItemUomId
                                    : 1,
                                Count = summary.TotalQty,
                                IsActive = true,
                                CreatedDate = DateTime.Now
                            };
                        }

                        // Only today's active item master log is added to.
                        var item_row_log = item_row.a_item_master_summary_log
                            .FirstOrDefault(s => s.Date == cur_date && s.IsActive);
                        if (item_row_log != null)
                        {
                            item_row_log.Count = item_row_log.Count + summary.TotalQty;
                            item_row_log.UpdatedDate = DateTime.Now;
                        }
                        else
                        {
                            // Uses the same brought-forward rule, taking the log with the highest
                            // ItemMasterSummaryLogId as the previous close.
                            var latest_record = item_row.a_item_master_summary_log.Any()
                                ? item_row.a_item_master_summary_log.OrderByDescending(s => s.ItemMasterSummaryLogId)
                                    .First()
                                : null;
                            item_row_log = new a_item_master_summary_log()
                            {
                                Date = cur_date,
                                Count = summary.TotalQty,
                                BFFromDate = latest_record?.Date,
                                BFCount = (latest_record?.BFCount ?? 0) + (latest_record?.Count ?? 0),
                                IsActive = true,
                                CreatedDate = DateTime.Now
                            };

                            item_row.a_item_master_summary_log.Add(item_row_log);
                        }

                        dapper_item_summary.Add(item_row);

                        #endregion

                        // The four levels for this entry are merged inside one transaction per
                        // entry. Each BulkMerge writes the parents before AlsoBulkMerge writes
                        // their logs, so the AfterAction hooks have set the log keys by then.
                        using (var transaction = dbcon.BeginTransaction())
                        {
                            DapperExtensions.pipeline.Execute(() =>
                            {
                                context.BulkMerge(dapper_warehouse_summary)
                                    .AlsoBulkMerge(s => s.a_warehouse_summary_log);

                                context.BulkMerge(dapper_zone_summary)
                                    .AlsoBulkMerge(s => s.a_zone_summary_log);

                                context.BulkMerge(dapper_bin_summary)
                                    .AlsoBulkMerge(s => s.a_bin_summary_log);

                                context.BulkMerge(dapper_item_summary)
                                    .AlsoBulkMerge(s => s.a_item_master_summary_log);
                            });
                            // Reached only if all four merges returned without throwing; otherwise
                            // the using block disposes the transaction without committing it.
                            transaction.Commit();
                        }

                        // Clearing all four lists means the next entry's merge sends only its own
                        // rows instead of merging this entry's rows again.
                        dapper_warehouse_summary.Clear();
                        dapper_zone_summary.Clear();
                        dapper_bin_summary.Clear();
                        dapper_item_summary.Clear();
                    }
                }
            }
            catch (Exception e)
            {
            }
        }
    }
}

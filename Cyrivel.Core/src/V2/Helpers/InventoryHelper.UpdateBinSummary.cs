/*
 * Records a batch of stock quantity changes into running totals kept at four levels for each item:
 * warehouse, zone, bin and company. UpdateBinSummary first registers Dapper Plus mappings for the
 * four summary tables. Then, for every incoming SummaryModel, it loads the active summary row and
 * its daily log rows at each level. It adds TotalQty to the summary and to today's log, creating
 * either one when absent, and merges the results back straight away. Writing inside the loop lets
 * a later entry for the same item and location find the rows an earlier entry just created or
 * changed.
 */
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using Z.Dapper.Plus;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyrivel.Core.V2.Helpers
{
    public partial class InventoryHelper
    {
        /// <summary>
        /// Each entry in summaries needs ItemMasterId set and Bin loaded with its a_zone, since
        /// both are read for every entry; compId scopes the company-level total. An empty list does
        /// nothing beyond registering the mappings. The method returns nothing and all its effects
        /// are database writes made one entry at a time, so an exception partway through leaves the
        /// earlier entries already saved.
        /// </summary>
        public static void UpdateBinSummary(List<SummaryModel> summaries, int compId)
        {
            try
            {
                // This is taken once per call, so every log matched or created in this call
                // carries the same date even if the loop runs past midnight. Today has a zero time
                // part, so stored log dates must have one too for the equality checks below to
                // find them.
                DateTime cur_date = DateTime.Today;

                //Bulk CRUD initial configuration
                DapperPlusManager.Entity<a_warehouse_summary>()
                    .Table("a_warehouse_summary")
                    .Identity(x => x.WarehouseSummaryId)
                    .Ignore(x => x.a_warehouse_summary_log)
                    .AfterAction(
                        (ActionType, x) =>
                        {
                            // Registers how Dapper Plus maps a_warehouse_summary:
                            // WarehouseSummaryId is the database-generated identity and the log
                            // collection is not a column. A new parent's identity is only known
                            // after it is inserted or merged, so this hook copies it into every
                            // child log before AlsoBulkMerge writes the logs. Without it, new logs
                            // would keep an unset parent key.
                            if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.InsertOrUpdate)
                            {
                                // ToList takes a snapshot of the collection, but the log objects
                                // themselves are shared, so setting the key here changes the same
                                // instances that are merged next.
                                x.a_warehouse_summary_log.ToList().ForEach(s =>
                                {
                                    s.WarehouseSummaryId = x.WarehouseSummaryId;
                                });
                            }
                        });

                // Zone summaries get the same registration and the same propagation of the parent
                // id into their logs.
                DapperPlusManager.Entity<a_zone_summary>()
                    .Table("a_zone_summary")
                    .Identity(x => x.ZoneSummaryId)
                    .Ignore(x => x.a_zone_summary_log)
                    .AfterAction(
                        (ActionType, x) =>
                        {
                            if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.InsertOrUpdate)
                            {
                                x.a_zone_summary_log.ToList().ForEach(s =>
                                {
                                    s.ZoneSummaryId = x.ZoneSummaryId;
                                });
                            }
                        });

                // The same registration is repeated for bin summaries and their logs.
                DapperPlusManager.Entity<a_bin_summary>()
                    .Table("a_bin_summary")
                    .Identity(x => x.BinSummaryId)
                    .Ignore(x => x.a_bin_summary_log)
                    .AfterAction(
                        (ActionType, x) =>
                        {
                            if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.InsertOrUpdate)
                            {
                                x.a_bin_summary_log.ToList().ForEach(s =>
                                {
                                    s.BinSummaryId = x.BinSummaryId;
                                });
                            }
                        });

                // The same registration is repeated for company-wide item summaries and their
                // logs.
                DapperPlusManager.Entity<a_item_master_summary>()
                    .Table("a_item_master_summary")
                    .Identity(x => x.ItemMasterSummaryId)
                    .Ignore(x => x.a_item_master_summary_log)
                    .AfterAction(
                        (ActionType, x) =>
                        {
                            if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.InsertOrUpdate)
                            {
                                x.a_item_master_summary_log.ToList().ForEach(s =>
                                {
                                    s.ItemMasterSummaryId = x.ItemMasterSummaryId;
                                });
                            }
                        });

                // Each list holds at most one entity at a time, because the lists are filled, bulk
                // merged and cleared on every loop pass.
                List<a_warehouse_summary> summaryWarehouses = new List<a_warehouse_summary>();
                List<a_zone_summary> summaryZones = new List<a_zone_summary>();
                List<a_bin_summary> summaryBinList = new List<a_bin_summary>();
                List<a_item_master_summary> summaryItemMasterList = new List<a_item_master_summary>();

                // One connection serves all reads and merges for the whole batch and is disposed
                // when the loop ends.
                using (var dbConn = new CyrivelDataEntities().Database.Connection)
                {
                    // Every entry is processed end to end, including the merge, before the next
                    // one starts. Two entries for the same item and bin therefore add up through
                    // the database rather than in memory. With a stored Count of 40 and entries of
                    // 5 and 3, the first pass saves 45 and the second reads 45 and saves 48.
                    foreach (SummaryModel summary in summaries)
                    {
                        // This uses Dapper multi-mapping: columns before WarehouseSummaryLogId
                        // fill the summary and the rest fill one log. The lambda wraps that log in
                        // a fresh one-item list, so the result holds one summary object per joined
                        // row. Because the join is inner, an active summary with no log rows
                        // returns nothing here and takes the create path below.
                        List<a_warehouse_summary> warehouseSummaries = dbConn.Query<a_warehouse_summary, a_warehouse_summary_log, a_warehouse_summary>(
                            @"select * from a_warehouse_summary a inner join a_warehouse_summary_log b on a.WarehouseSummaryId = b.WarehouseSummaryId where a.ItemMasterId = @ItemMasterId and a.WarehouseId = @WarehouseId and a.IsActive", 
                            (y, summary_log) => { y.a_warehouse_summary_log = new List<a_warehouse_summary_log>(); y.a_warehouse_summary_log.Add(summary_log); return y; },
                            new
                            {
                                ItemMasterId = summary.ItemMasterId,
                                WarehouseId = summary.Bin.a_zone.WarehouseId
                            },
                            splitOn: "WarehouseSummaryLogId").ToList<a_warehouse_summary>();

                        // The zone level has the same shape, keyed by the bin's ZoneId.
                        List<a_zone_summary> zoneSummaries = dbConn.Query<a_zone_summary, a_zone_summary_log, a_zone_summary>(
                            @"select * from a_zone_summary a inner join a_zone_summary_log b on a.ZoneSummaryId = b.ZoneSummaryId where a.ItemMasterId = @ItemMasterId and a.ZoneId = @ZoneId and a.IsActive",
                            (y, summary_log) => { y.a_zone_summary_log = new List<a_zone_summary_log>(); y.a_zone_summary_log.Add(summary_log); return y; },
                            new
                            {
                                ItemMasterId = summary.ItemMasterId,
                                ZoneId = summary.Bin.ZoneId
                            },
                            splitOn: "ZoneSummaryLogId").ToList<a_zone_summary>();

                        // The bin level is keyed by the bin itself.
                        List<a_bin_summary> binSummaries = dbConn.Query<a_bin_summary, a_bin_summary_log, a_bin_summary>(
                            @"select * from a_bin_summary a inner join a_bin_summary_log b on a.BinSummaryId = b.BinSummaryId where a.ItemMasterId = @ItemMasterId and a.BinId = @BinId and a.IsActive",
                            (y, summary_log) => { y.a_bin_summary_log = new List<a_bin_summary_log>(); y.a_bin_summary_log.Add(summary_log); return y; },
                            new
                            {
                                ItemMasterId = summary.ItemMasterId,
                                BinId = summary.Bin.BinId
                            },
                            splitOn: "BinSummaryLogId").ToList<a_bin_summary>();

                        // The company level is keyed by compId instead of a location.
                        List<a_item_master_summary> itemSummaries = dbConn.Query<a_item_master_summary, a_item_master_summary_log, a_item_master_summary>(
                            @"select * from a_item_master_summary a inner join a_item_master_summary_log b on a.ItemMasterSummaryId = b.ItemMasterSummaryId where a.ItemMasterId = @ItemMasterId and a.CompanyId = @CompId and a.IsActive",
                            (dd, summary_log) => { dd.a_item_master_summary_log = new List<a_item_master_summary_log>(); dd.a_item_master_summary_log.Add(summary_log); return dd; },
                            new
                            {
                                ItemMasterId = summary.ItemMasterId,
                                CompId = compId
                            },
                            splitOn: "ItemMasterSummaryLogId").ToList<a_item_master_summary>();

                        // Rows of one summary arrive as separate objects, each holding one log.
                        // Grouping by id keeps the first object and gathers every row's single log
                        // into its collection. Single cannot fail, because the mapper above always
                        // builds one-item lists. If more than one active summary matches, only the
                        // first group is used; with no rows the result is null.
                        a_warehouse_summary summaryWarehouse = warehouseSummaries.GroupBy(x => x.WarehouseSummaryId).Select(g => { var x = g.First(); x.a_warehouse_summary_log = g.Select(p => p.a_warehouse_summary_log.Single()).ToList(); return x; }).FirstOrDefault();
                        a_zone_summary summaryZone = zoneSummaries.GroupBy(x => x.ZoneSummaryId).Select(g => { var x = g.First(); x.a_zone_summary_log = g.Select(p => p.a_zone_summary_log.Single()).ToList(); return x; }).FirstOrDefault();
                        a_bin_summary summaryBin = binSummaries.GroupBy(x => x.BinSummaryId).Select(g => { var x = g.First(); x.a_bin_summary_log = g.Select(p => p.a_bin_summary_log.Single()).ToList(); return x; }).FirstOrDefault();
                        a_item_master_summary summaryItemMaster = itemSummaries.GroupBy(x => x.ItemMasterSummaryId).Select(g => { var x = g.First(); x.a_item_master_summary_log = g.Select(p => p.a_item_master_summary_log.Single()).ToList(); return x; }).FirstOrDefault();

                        // Looks up the item's active base unit, which is used only when a new
                        // summary must be created.
                        List<a_item_uom> itemUom = dbConn.Query<a_item_uom>(@"select * from a_item_uom where ItemMasterId = @ItemMasterId && IsBase && IsActive",
                            new
                            {
                                ItemMasterId = summary.ItemMasterId
                            },
                            buffered: true).ToList<a_item_uom>();

                        // An existing summary keeps a running total, so TotalQty is added to its
                        // stored Count and the change time is stamped.
                        if (summaryWarehouse != null)
                        {
                            summaryWarehouse.Count += summary.TotalQty;

                            summaryWarehouse.UpdatedDate = DateTime.Now;
                        }
                        else
                        {
                            // No active summary was found, so one is built with Count starting at
                            // this entry's quantity. The query already filters a_item_uom by this
                            // item, so the Any check is true whenever a base unit exists; its
                            // first ItemUomId is used, otherwise 1. ItemMasterId.Value throws if
                            // the entry has no item id. The log collection of the new object is
                            // read right after, so the entity must start with a non-null one.
                            summaryWarehouse = new a_warehouse_summary
                            {
                                WarehouseId = summary.Bin.a_zone.WarehouseId,
                                ItemMasterId = summary.ItemMasterId.Value,
                                ItemUomId = itemUom.Any(s => s.ItemMasterId == summary.ItemMasterId.Value) ? itemUom.FirstOrDefault().ItemUomId : 1,
                                Count = summary.TotalQty,
                                IsActive = true,
                                CreatedDate = DateTime.Now
                            };
                        }

                        // FirstOrDefault picks the active log whose date exactly matches today, so
                        // each summary gets at most one log per day from this code.
                        a_warehouse_summary_log summaryWarehouseLog = summaryWarehouse.a_warehouse_summary_log.FirstOrDefault(s => s.Date == cur_date && s.IsActive == true);

                        if (summaryWarehouseLog != null)
                        {
                            // Today's log already exists, so the entry's quantity joins that day's
                            // Count, mirroring the parent update.
                            summaryWarehouseLog.Count += summary.TotalQty;

                            summaryWarehouseLog.UpdatedDate = DateTime.Now;
                        }
                        else
                        {
                            // The previous log is the one with the highest WarehouseSummaryLogId,
                            // not the latest Date, and inactive logs are not excluded. When there
                            // are no logs it is null, and the carry-forward below starts from
                            // zero.
                            var summaryWarehouseLogPrev = summaryWarehouse.a_warehouse_summary_log.Any() ? summaryWarehouse.a_warehouse_summary_log.OrderByDescending(s => s.WarehouseSummaryLogId).FirstOrDefault() : null;

                            // A new daily log starts with this entry's quantity and carries
                            // forward the previous log's date and Count. For example, if the
                            // highest-id log is dated three days earlier with Count 15 and this
                            // entry brings 5, the new log gets today's Date, Count 5, that earlier
                            // date as BFFromDate and BFCount 15. With no earlier log, BFFromDate
                            // is null and BFCount is 0.
                            summaryWarehouseLog = new a_warehouse_summary_log
                            {
                                Date = cur_date,
                                Count = summary.TotalQty,
                                BFFromDate = summaryWarehouseLogPrev?.Date,
                                BFCount = summaryWarehouseLogPrev == null ? 0 : summaryWarehouseLogPrev.Count,
                                IsActive = true,
                                CreatedDate = DateTime.Now
                            };

                            // Adding the log to the parent's collection is what gets it written,
                            // since AlsoBulkMerge walks this collection after the parent merge.
                            summaryWarehouse.a_warehouse_summary_log.Add(summaryWarehouseLog);
                        }

                        // Queues the warehouse summary for the merge at the end of this pass.
                        summaryWarehouses.Add(summaryWarehouse);

                        // The zone level repeats the warehouse steps: update or create the
                        // summary, then update today's log or start one that carries forward the
                        // latest log.
                        if (summaryZone != null)
                        {
                            summaryZone.Count += summary.TotalQty;

                            summaryZone.UpdatedDate = DateTime.Now;
                        }
                        else
                        {
                            summaryZone = new a_zone_summary
                            {
                                ZoneId = summary.Bin.ZoneId,
                                ItemMasterId = summary.ItemMasterId.Value,
                                ItemUomId = itemUom.Any(s => s.ItemMasterId == summary.ItemMasterId.Value) ? itemUom.FirstOrDefault().ItemUomId : 1,
                                Count = summary.TotalQty,
                                IsActive = true,
                                CreatedDate = DateTime.Now
                            };
                        }

                        a_zone_summary_log summaryZoneLog = summaryZone.a_zone_summary_log.FirstOrDefault(s => s.Date == cur_date && s.IsActive == true);

                        if (summaryZoneLog != null)
                        {
                            summaryZoneLog.Count += summary.TotalQty;

                            summaryZoneLog.UpdatedDate = DateTime.Now;
                        }
                        else
                        {
                            var summaryZoneLogPrev = summaryZone.a_zone_summary_log.Any() ? summaryZone.a_zone_summary_log.OrderByDescending(s => s.ZoneSummaryLogId).FirstOrDefault() : null;

                            summaryZoneLog = new a_zone_summary_log
                            {
                                Date = cur_date,
                                Count = summary.TotalQty,
                                BFFromDate = summaryZoneLogPrev?.Date,
                                BFCount = summaryZoneLogPrev == null ? 0 : summaryZoneLogPrev.Count,
                                IsActive = true,
                                CreatedDate = DateTime.Now
                            };

                            summaryZone.a_zone_summary_log.Add(summaryZoneLog);
                        }

                        summaryZones.Add(summaryZone);

                        // The bin level repeats the same steps.
                        if (summaryBin != null)
                        {
                            summaryBin.Count += summary.TotalQty;

                            summaryBin.UpdatedDate = DateTime.Now;
                        }
                        else
                        {
                            summaryBin = new a_bin_summary
                            {
                                BinId = summary.Bin.BinId,
                                ItemMasterId = summary.ItemMasterId.Value,
                                ItemUomId = itemUom.Any(s => s.ItemMasterId == summary.ItemMasterId.Value) ? itemUom.FirstOrDefault().ItemUomId : 1,
                                Count = summary.TotalQty,
                                IsActive = true,
                                CreatedDate = DateTime.Now
                            };
                        }

                        a_bin_summary_log summaryBinLog = summaryBin.a_bin_summary_log.FirstOrDefault(s => s.Date == cur_date && s.IsActive == true);

                        if (summaryBinLog != null)
                        {
                            summaryBinLog.Count += summary.TotalQty;

                            summaryBinLog.UpdatedDate = DateTime.Now;
                        }
                        else
                        {
                            var summaryBinLogPrev = summaryBin.a_bin_summary_log.Any() ? summaryBin.a_bin_summary_log.OrderByDescending(s => s.BinSummaryLogId).FirstOrDefault() : null;

                            summaryBinLog = new a_bin_summary_log
                            {
                                Date = cur_date,
                                Count = summary.TotalQty,
                                BFFromDate = summaryBinLogPrev?.Date,
                                BFCount = summaryBinLogPrev == null ? 0 : summaryBinLogPrev.Count,
                                IsActive = true,
                                CreatedDate = DateTime.Now
                            };

                            summaryBin.a_bin_summary_log.Add(summaryBinLog);
                        }

                        summaryBinList.Add(summaryBin);

                        // The company level repeats the same steps, and a new row takes compId as
                        // its company.
                        if (summaryItemMaster != null)
                        {
                            summaryItemMaster.Count += summary.TotalQty;

                            summaryItemMaster.UpdatedDate = DateTime.Now;
                        }
                        else
                        {
                            summaryItemMaster = new a_item_master_summary
                            {
                                CompanyId = compId,
                                ItemMasterId = summary.ItemMasterId.Value,
                                ItemUomId = itemUom.Any(s => s.ItemMasterId == summary.ItemMasterId.Value) ? itemUom.FirstOrDefault().ItemUomId : 1,
                                Count = summary.TotalQty,
                                IsActive = true,
                                CreatedDate = DateTime.Now
                            };
                        }

                        a_item_master_summary_log summaryItemMasterLog = summaryItemMaster.a_item_master_summary_log.FirstOrDefault(s => s.Date == cur_date && s.IsActive == true);

                        if (summaryItemMasterLog != null)
                        {
                            summaryItemMasterLog.Count += summary.TotalQty;

                            summaryItemMasterLog.UpdatedDate = DateTime.Now;
                        }
                        else
                        {
                            // As at the other levels, the previous log is chosen by the highest
                            // id, not by date.
                            var summaryItemMasterLogPrev = summaryItemMaster.a_item_master_summary_log.Any() ? summaryItemMaster.a_item_master_summary_log.OrderByDescending(s => s.ItemMasterSummaryLogId).FirstOrDefault() : null;

                            summaryItemMasterLog = new a_item_master_summary_log
                            {
                                Date = cur_date,
                                Count = summary.TotalQty,
                                BFFromDate = summaryItemMasterLogPrev?.Date,
                                BFCount = summaryItemMasterLogPrev == null ? 0 : summaryItemMasterLogPrev.Count,
                                IsActive = true,
                                CreatedDate = DateTime.Now
                            };

                            summaryItemMaster.a_item_master_summary_log.Add(summaryItemMasterLog);
                        }

                        summaryItemMasterList.Add(summaryItemMaster);
                        // Each parent list is merged first, which fires the AfterAction hooks
                        // registered above and fills the parent ids into the logs. AlsoBulkMerge
                        // then writes those logs. BulkMerge upserts by the configured identity, so
                        // one call covers both newly built and changed summaries.
                        dbConn.BulkMerge(summaryWarehouses).AlsoBulkMerge(s => s.a_warehouse_summary_log);
                        dbConn.BulkMerge(summaryZones).AlsoBulkMerge(s => s.a_zone_summary_log);
                        dbConn.BulkMerge(summaryBinList).AlsoBulkMerge(s => s.a_bin_summary_log);
                        dbConn.BulkMerge(summaryItemMasterList).AlsoBulkMerge(s => s.a_item_master_summary_log);

                        // Clearing the lists keeps the next pass from merging this entry's
                        // entities a second time.
                        summaryWarehouses.Clear();
                        summaryZones.Clear();
                        summaryBinList.Clear();
                        summaryItemMasterList.Clear();
                    }
                }
            }
            catch (Exception)
            {
                // Rethrows unchanged, so callers receive the original exception and stack trace;
                // nothing is rolled back here.
                throw;
                
            }
        }
    }
}

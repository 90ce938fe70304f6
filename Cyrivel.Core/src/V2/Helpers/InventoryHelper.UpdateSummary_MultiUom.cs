/*
 * Recomputes on-hand stock totals for the bins, zones, warehouses and items touched by a set of
 * inventory changes, kept per unit of measure and, at bin level, per batch. For each distinct key
 * it sums the qualifying a_item_serial quantities, loads the matching active summary together with
 * only its most recent log row, and then updates that summary or builds a new one with a log entry
 * for today. Nothing is written to the database here: changed and new entities are gathered into
 * four lists and returned in a SummariesCollectionModel. The Dapper Plus mappings registered on
 * the passed context carry generated summary ids down to their log rows when those entities are
 * later inserted or merged through that context. Bins are processed first, then zones, warehouses
 * and item masters, and each level queries the serial rows directly rather than adding up the
 * level below.
 */
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Z.Dapper.Plus;

namespace Cyrivel.Core.V2.Helpers
{
    public partial class InventoryHelper
    {
        /// <summary>
        /// Returns null both for empty input and when any step throws, so a null result does not
        /// tell the caller which case occurred. compId is used only at item-master level, as a
        /// selected constant and as the CompanyId of a newly created summary. Every query runs on
        /// the given connection with no transaction, so each read sees the data as it stands at
        /// that moment.
        /// </summary>
        public static SummariesCollectionModel UpdateSummary_MultiUom(IEnumerable<SummaryModel> summaries, int compId, DapperPlusContext context, DbConnection connection)
        {
            // ToList enumerates the input here and again in each grouping below. A null sequence
            // throws ArgumentNullException at this point, which is outside the try block, so that
            // exception is neither caught nor logged.
            if (summaries.ToList().Count == 0)
            {
                return null;
            }
           

            // A single logger records one line for each processed key at every level, and the
            // exception text if anything fails.
            LogHelper log = new LogHelper();

            try
            {
                // Captured once so that every log row matched or created in this call uses the
                // same calendar date, even if the run crosses midnight. The timestamps below use
                // DateTime.Now instead, which includes the time of day.
                DateTime cur_date = DateTime.Today;

                // Registers the warehouse-summary mapping on the caller's context. The identity
                // column is read back after insert, and the log collection is ignored so it is not
                // mapped as a column. The zone, bin and item-master mappings that follow use the
                // same pattern.
                context.Entity<a_warehouse_summary>().Table("a_warehouse_summary")
                    .Identity(y => y.WarehouseSummaryId)
                       .Ignore(x => x.a_warehouse_summary_log)
                       .AfterAction((ActionType, x) =>
                       {
                           // After a summary row is inserted or merged, its now-known
                           // WarehouseSummaryId is copied into every attached log. This links
                           // newly built logs, which have no parent id yet, to the correct
                           // summary. For any other action kind the logs are left untouched.
                           if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                           {
                               x.a_warehouse_summary_log.ToList().ForEach(s =>
                               {
                                   s.WarehouseSummaryId = x.WarehouseSummaryId;
                               });
                           }
                       });
                // Zone summaries use the same mapping: ZoneSummaryId is pushed into each attached
                // zone log after an insert or merge.
                context.Entity<a_zone_summary>().Table("a_zone_summary")
                    .Identity(y => y.ZoneSummaryId)
                       .Ignore(x => x.a_zone_summary_log)
                       .AfterAction((ActionType, x) =>
                       {
                           if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                           {
                               x.a_zone_summary_log.ToList().ForEach(s =>
                               {
                                   s.ZoneSummaryId = x.ZoneSummaryId;
                               });
                           }
                       });
                // Bin summaries use the same mapping, copying BinSummaryId into their logs after
                // an insert or merge.
                context.Entity<a_bin_summary>().Table("a_bin_summary")
                    .Identity(y => y.BinSummaryId)
                       .Ignore(x => x.a_bin_summary_log)
                       .AfterAction((ActionType, x) =>
                       {
                           if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                           {
                               x.a_bin_summary_log.ToList().ForEach(s =>
                               {
                                   s.BinSummaryId = x.BinSummaryId;
                               });
                           }
                       });
                // Item-master summaries follow the same pattern, propagating ItemMasterSummaryId
                // to their logs.
                context.Entity<a_item_master_summary>().Table("a_item_master_summary")
                    .Identity(x => x.ItemMasterSummaryId)
                       .Ignore(x => x.a_item_master_summary_log)
                       .AfterAction((ActionType, x) =>
                       {
                           if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                           {
                               x.a_item_master_summary_log.ToList().ForEach(s =>
                               {
                                   s.ItemMasterSummaryId = x.ItemMasterSummaryId;
                               });
                           }
                       });

                // Each of the four result lists holds both loaded summaries that were updated and
                // newly created ones, in the order their keys were processed.
                List<a_warehouse_summary> bulkInsert_War = new List<a_warehouse_summary>();
                List<a_zone_summary> bulkInsert_Zone = new List<a_zone_summary>();
                List<a_bin_summary> bulkInsert_Bin = new List<a_bin_summary>();
                List<a_item_master_summary> bulkInsert_Item = new List<a_item_master_summary>();


                // Produces one entry per zone, item and unit of measure. The group key makes
                // ZoneId the same across the whole group, so keeping the first member's Bin, item
                // and unit is enough. For example, two changes for the same item and unit in bins
                // 5 and 6 of zone 2 give a single zone entry.
                List<SummaryModel> zoneSummaries = new List<SummaryModel>(summaries.GroupBy(x => new { ZoneId = x.Bin.ZoneId, ItemMasterId = x.ItemMasterId, ItemUomId = x.ItemUomId })
                    .Select(f =>
                    new SummaryModel
                    {
                        Bin = f.FirstOrDefault().Bin,
                        ItemMasterId = f.FirstOrDefault().ItemMasterId,
                        ItemUomId = f.FirstOrDefault().ItemUomId
                    }));

                // Applies the same reduction at warehouse level, keyed by the warehouse reached
                // through Bin.a_zone. Each input's bin must therefore have its zone loaded; a null
                // zone throws here and ends in the catch block.
                List<SummaryModel> warehouseSummaries = new List<SummaryModel>(summaries.GroupBy(x => new { WarehouseId = x.Bin.a_zone.WarehouseId, ItemMasterId = x.ItemMasterId, ItemUomId = x.ItemUomId })
                    .Select(f =>
                    new SummaryModel
                    {
                        Bin = f.FirstOrDefault().Bin,
                        ItemMasterId = f.FirstOrDefault().ItemMasterId,
                        ItemUomId = f.FirstOrDefault().ItemUomId
                    }));

                // Item-level entries ignore location entirely. Every input with the same item and
                // unit collapses into one entry with no Bin set, so the item loop must not read
                // Bin.
                List<SummaryModel> itemMasterSummaries = new List<SummaryModel>(summaries.GroupBy(x => new { ItemMasterId = x.ItemMasterId, ItemUomId = x.ItemUomId })
                    .Select(f =>
                    new SummaryModel
                    {
                        ItemMasterId = f.FirstOrDefault().ItemMasterId,
                        ItemUomId = f.FirstOrDefault().ItemUomId
                    }));

                List<a_item_uom> uoms = Dapper.SqlMapper.Query<a_item_uom>(connection,
                    "select * from a_item_uom where ItemMasterId in @ItemMasterIds && IsActive",
                    new
                    {
                        ItemMasterIds = summaries.Select(x => x.ItemMasterId)
                    }).ToList();

                // Shared by every iteration at every level and reassigned before each use, so a
                // total never carries over from one key to the next.
                InventorySummaryModel inventorySummary;
                string CommandText = "";

                // One bin summary is produced per distinct key of bin, item, unit of measure
                // and batch. Duplicate inputs are processed once.
                foreach (var bin in summaries.GroupBy(x => new { x.Bin.BinId, x.ItemMasterId, x.ItemUomId, x.Batch }).Select(g => g.First()))
                {
                    //region calculate inventory summary for bin summary
                    CommandText = @$"SELECT ItemMasterId AS ItemMasterId, SUM(Qty) AS TotalQty, BinId AS BinId 
                                FROM a_item_serial
                                WHERE ItemMasterId = @ItemMasterId 
                                    AND ItemUomId = @ItemUomId
                                    AND BinId = @BinId
                                    AND Batch {(bin.Batch != null ? "=" : "IS")} @Batch
                                    AND IsActive 
                                    AND IsReceived 
                                    AND !IsIssued 
                                    AND !IsDisposed 
                                    AND !IsWriteOff 
                                    AND !IsSold
                                    AND !IsPallet
                                GROUP BY ItemMasterId, ItemUomId, BinId, Batch;";

                    // Sums the quantities of serial rows for this exact bin, item, unit and batch
                    // that are active and received and are not issued, disposed, written off, sold
                    // or palletised. When the batch is null the comparison switches to IS, because
                    // an equals test against NULL never matches in SQL. If no row qualifies, the
                    // GROUP BY returns nothing and the result is null rather than a zero total;
                    // later steps read null as a count of 0.
                    inventorySummary = Dapper.SqlMapper.QueryFirstOrDefault<InventorySummaryModel>(connection, CommandText,
                            new { ItemMasterId = bin.ItemMasterId, ItemUomId = bin.ItemUomId, BinId = bin.Bin.BinId, Batch = bin.Batch });

                    
                    // Loads the active bin summary for the same key together with only its latest
                    // log, chosen as the highest BinSummaryLogId for that summary. Both joins are
                    // inner joins, so a summary with no log row at all is not returned and is
                    // handled as if it did not exist.
                    CommandText = $@"WITH LatestSummaryLog AS (
                                    SELECT BinSummaryId, MAX(BinSummaryLogId) AS LatestLogId
                                    FROM a_bin_summary_log
                                    GROUP BY BinSummaryId
                                )
                                SELECT a.*, b.*
                                FROM a_bin_summary a
                                INNER JOIN LatestSummaryLog l ON a.BinSummaryId = l.BinSummaryId
                                INNER JOIN a_bin_summary_log b ON b.BinSummaryLogId = l.LatestLogId
                                WHERE a.ItemMasterId = @ItemMasterId AND a.ItemUomId = @ItemUomId AND a.BinId = @BinId AND a.Batch {(bin.Batch != null ? "=" : "IS")} @Batch AND a.IsActive;";

                    // Dapper splits each row at the BinSummaryLogId column. Columns before it fill
                    // the summary, the rest fill the log, and the lambda gives the summary a new
                    // one-item log list. If several active summaries match the key, only the first
                    // returned row is used.
                    var binSummary = Dapper.SqlMapper.Query<a_bin_summary, a_bin_summary_log, a_bin_summary>(connection, CommandText,
                                (summary, summary_log) =>
                                {
                                    summary.a_bin_summary_log = new List<a_bin_summary_log>();
                                    summary.a_bin_summary_log.Add(summary_log);
                                    return summary;
                                },
                                new { ItemMasterId = bin.ItemMasterId, ItemUomId = bin.ItemUomId, BinId = bin.Bin.BinId, Batch = bin.Batch },
                                splitOn: "BinSummaryLogId").FirstOrDefault();

                    // An existing summary always takes the new total, including 0 when no stock
                    // qualifies. It is therefore kept and updated, not dropped.
                    if(binSummary is not null)
                    {
                        binSummary.Count = inventorySummary == null ? 0 : inventorySummary.TotalQty;
                        binSummary.UpdatedDate = DateTime.Now;
                    }
                    else
                    {
                        // A new summary is created only when the total is positive. A key with no
                        // summary and zero or no stock produces nothing, and nothing is added to
                        // the list for it.
                        if (inventorySummary is not null && inventorySummary.TotalQty > 0)
                        {
                            binSummary = new a_bin_summary()
                            {
                                BinId = bin.Bin.BinId,
                                ItemMasterId = (int)bin.ItemMasterId,
                                ItemUomId = (int)bin.ItemUomId,
                                Batch = bin.Batch,
                                Count = inventorySummary.TotalQty,
                                IsActive = true,
                                CreatedDate = DateTime.Now
                            };
                        }
                    }

                    if (binSummary is not null)
                    {
                        // Only the latest log was loaded, so today's row is found only when that
                        // latest row is dated today and active. Otherwise the code takes the
                        // branch that may add a new log.
                        a_bin_summary_log binSummaryLog = binSummary.a_bin_summary_log.FirstOrDefault(s => s.Date == cur_date && s.IsActive);
                        if (binSummaryLog is not null)
                        {
                            // Today's row is overwritten in place, so several runs on one day
                            // leave one log per summary holding the most recent total.
                            binSummaryLog.Count = inventorySummary == null ? 0 : inventorySummary.TotalQty;
                            binSummaryLog.UpdatedDate = DateTime.Now;
                        }
                        else
                        {
                            // A new daily log is added only for a positive total. A summary whose
                            // stock fell to 0 has its Count updated but gets no log for today.
                            if (inventorySummary is not null && inventorySummary.TotalQty > 0)
                            {
                                // Brought-forward values come from the latest loaded log. For
                                // example, a latest log dated three days ago with Count 40 and a
                                // current total of 55 give a new log with Date today, Count 55,
                                // BFFromDate equal to that earlier date and BFCount 40. When no
                                // log is loaded, BFFromDate is null and BFCount is 0.
                                var latestSummaryLog = binSummary.a_bin_summary_log.Any() ?
                                    binSummary.a_bin_summary_log.OrderByDescending(s => s.BinSummaryLogId).FirstOrDefault() : null;

                                binSummaryLog = new a_bin_summary_log()
                                {
                                    Date = cur_date,
                                    Count = inventorySummary == null ? 0 : inventorySummary.TotalQty,
                                    BFFromDate = latestSummaryLog == null ? null : latestSummaryLog.Date,
                                    BFCount = latestSummaryLog == null ? 0 : latestSummaryLog.Count,
                                    IsActive = true,
                                    CreatedDate = DateTime.Now
                                };
                                // The new log has no BinSummaryId yet. For a new summary it
                                // receives one from the AfterAction mapping when the summary is
                                // inserted or merged.
                                binSummary.a_bin_summary_log.Add(binSummaryLog);
                            }
                        }

                        // Added whether new or updated. A loaded summary carries its BinSummaryId
                        // from the query, while a new one still has the default value.
                        bulkInsert_Bin.Add(binSummary);
                    }

                    //endregion

                    log.Log(operation: "Update Bin Summary", descriptions: new List<string>
                    {
                        $"Bin summary processed and added into list [BinId: {bin.Bin.BinId}, ItemMasterId: {bin.ItemMasterId}]"
                    });
                }

                // Repeats the bin procedure for each zone entry. Batch is not part of the key, so
                // a zone total covers every batch in every bin of that zone.
                foreach (var zone in zoneSummaries)
                {
                    #region calculate inventory summary for zone summary
                    // The join to a_bin ties each serial row to its bin's zone. The same status
                    // filters apply as at bin level, and no qualifying row again yields null,
                    // which is read as 0.
                    CommandText = @$"SELECT a.ItemMasterId AS ItemMasterId, SUM(a.Qty) AS TotalQty, b.ZoneId AS ZoneId 
                                FROM a_item_serial a
                                INNER JOIN a_bin b ON a.BinId = b.BinId
                                WHERE a.ItemMasterId = @ItemMasterId 
                                    AND a.ItemUomId = @ItemUomId
                                    AND b.ZoneId = @ZoneId
                                    AND a.IsActive 
                                    AND a.IsReceived 
                                    AND !a.IsIssued 
                                    AND !a.IsDisposed 
                                    AND !a.IsWriteOff 
                                    AND !a.IsSold
                                    AND !a.IsPallet
                                GROUP BY a.ItemMasterId, a.ItemUomId, b.ZoneId;";

                    // ZoneId comes from the representative bin, which is valid for the whole entry
                    // because the grouping was keyed on it.
                    inventorySummary = Dapper.SqlMapper.QueryFirstOrDefault<InventorySummaryModel>(connection, CommandText,
                            new { ItemMasterId = zone.ItemMasterId, ItemUomId = zone.ItemUomId, ZoneId = zone.Bin.ZoneId });

                    
                    // Latest-log lookup for the zone summary. The same inner-join rule applies: a
                    // zone summary with no log row at all is not found.
                    CommandText = @$"WITH LatestSummaryLog AS (
                                    SELECT ZoneSummaryId, MAX(ZoneSummaryLogId) AS LatestLogId
                                    FROM a_zone_summary_log
                                    GROUP BY ZoneSummaryId
                                )
                                SELECT a.*, b.*
                                FROM a_zone_summary a
                                INNER JOIN LatestSummaryLog l ON a.ZoneSummaryId = l.ZoneSummaryId
                                INNER JOIN a_zone_summary_log b ON b.ZoneSummaryLogId = l.LatestLogId
                                WHERE a.ItemMasterId = @ItemMasterId AND a.ItemUomId = @ItemUomId AND a.ZoneId = @ZoneId AND a.IsActive;";

                    // Rows are split at ZoneSummaryLogId, and only the first matching summary is
                    // kept.
                    var zoneSummary = Dapper.SqlMapper.Query<a_zone_summary, a_zone_summary_log, a_zone_summary>(connection, CommandText,
                                (summary, summary_log) =>
                                {
                                    summary.a_zone_summary_log = new List<a_zone_summary_log>();
                                    summary.a_zone_summary_log.Add(summary_log);
                                    return summary;
                                },
                                new { ItemMasterId = zone.ItemMasterId, ItemUomId = zone.ItemUomId, ZoneId = zone.Bin.ZoneId },
                                splitOn: "ZoneSummaryLogId").FirstOrDefault();

                    // As at bin level, an existing zone summary takes the new total, or 0 when
                    // nothing qualifies.
                    if(zoneSummary is not null)
                    {
                        zoneSummary.Count = inventorySummary == null ? 0 : inventorySummary.TotalQty;
                        zoneSummary.UpdatedDate = DateTime.Now;
                    }
                    else
                    {
                        // A missing zone summary is created only for positive stock.
                        if (inventorySummary is not null && inventorySummary.TotalQty > 0)
                        {
                            zoneSummary = new a_zone_summary()
                            {
                                ZoneId = zone.Bin.ZoneId,
                                ItemMasterId = (int)zone.ItemMasterId,
                                ItemUomId = (int)zone.ItemUomId,
                                Count = inventorySummary.TotalQty,
                                IsActive = true,
                                CreatedDate = DateTime.Now
                            };
                        }
                    }

                    if (zoneSummary is not null)
                    {
                        // Only the latest loaded zone log can match today's date.
                        a_zone_summary_log zoneSummaryLog = zoneSummary.a_zone_summary_log.FirstOrDefault(s => s.Date == cur_date && s.IsActive);
                        if (zoneSummaryLog is not null)
                        {
                            zoneSummaryLog.Count = inventorySummary == null ? 0 : inventorySummary.TotalQty;
                            zoneSummaryLog.UpdatedDate = DateTime.Now;
                        }
                        else
                        {
                            // A zero total never produces a new zone log.
                            if (inventorySummary is not null && inventorySummary.TotalQty > 0)
                            {
                                // Brought-forward date and count are copied from the latest loaded
                                // zone log, or null and 0 when there is none.
                                var latestSummaryLog = zoneSummary.a_zone_summary_log.Any() ?
                                    zoneSummary.a_zone_summary_log.OrderByDescending(s => s.ZoneSummaryLogId).FirstOrDefault() : null;

                                zoneSummaryLog = new a_zone_summary_log()
                                {
                                    Date = cur_date,
                                    Count = inventorySummary == null ? 0 : inventorySummary.TotalQty,
                                    BFFromDate = latestSummaryLog == null ? null : latestSummaryLog.Date,
                                    BFCount = latestSummaryLog == null ? 0 : latestSummaryLog.Count,
                                    IsActive = true,
                                    CreatedDate = DateTime.Now
                                };
                                // ZoneSummaryId is filled in by the context mapping once a new
                                // parent is inserted or merged.
                                zoneSummary.a_zone_summary_log.Add(zoneSummaryLog);
                            }
                        }

                        // Updated and new zone summaries both go into the same list.
                        bulkInsert_Zone.Add(zoneSummary);
                    }

                    #endregion

                    // A line is logged for every zone entry, even when nothing was added to the
                    // list, so the log does not show which keys produced a summary.
                    log.Log(operation: "Update Zone Summary", descriptions: new List<string>
                    {
                        $"Zone summary processed and added into list [ZoneId: {zone.Bin.ZoneId}, ItemMasterId: {zone.ItemMasterId}]"
                    });
                }

                // Warehouse level sums across every zone and bin of the warehouse, over all
                // batches.
                foreach (var war in warehouseSummaries)
                {
                    #region calculate inventory summary for warehouse summary
                    // Two joins, serial to bin and bin to zone, attach each serial row to its
                    // warehouse before filtering and summing.
                    CommandText = @$"SELECT a.ItemMasterId AS ItemMasterId, SUM(a.Qty) AS TotalQty, c.WarehouseId AS WarehouseId
                                FROM a_item_serial a
                                INNER JOIN a_bin b ON a.BinId = b.BinId
                                INNER JOIN a_zone c ON b.ZoneId = c.ZoneId
                                WHERE a.ItemMasterId = @ItemMasterId 
                                    AND a.ItemUomId = @ItemUomId
                                    AND c.WarehouseId = @WarehouseId
                                    AND a.IsActive 
                                    AND a.IsReceived 
                                    AND !a.IsIssued 
                                    AND !a.IsDisposed 
                                    AND !a.IsWriteOff 
                                    AND !a.IsSold
                                    AND !a.IsPallet
                                GROUP BY a.ItemMasterId, a.ItemUomId, c.WarehouseId;";

                    // WarehouseId is read through the representative bin's zone, which the
                    // grouping made the same for every input in the entry.
                    inventorySummary = Dapper.SqlMapper.QueryFirstOrDefault<InventorySummaryModel>(connection, CommandText,
                            new { ItemMasterId = war.ItemMasterId, ItemUomId = war.ItemUomId, WarehouseId = war.Bin.a_zone.WarehouseId });

                    
                    // Latest-log lookup for the warehouse summary, following the same rules as the
                    // bin and zone levels.
                    CommandText = @$"WITH LatestSummaryLog AS (
                                    SELECT WarehouseSummaryId, MAX(WarehouseSummaryLogId) AS LatestLogId
                                    FROM a_warehouse_summary_log
                                    GROUP BY WarehouseSummaryId
                                )
                                SELECT a.*, b.*
                                FROM a_warehouse_summary a
                                INNER JOIN LatestSummaryLog l ON a.WarehouseSummaryId = l.WarehouseSummaryId
                                INNER JOIN a_warehouse_summary_log b ON b.WarehouseSummaryLogId = l.LatestLogId
                                WHERE a.ItemMasterId = @ItemMasterId AND a.ItemUomId = @ItemUomId AND a.WarehouseId = @WarehouseId AND a.IsActive;";

                    // Rows are split at WarehouseSummaryLogId, and the first match is used.
                    var warehouseSummary = Dapper.SqlMapper.Query<a_warehouse_summary, a_warehouse_summary_log, a_warehouse_summary>(connection, CommandText,
                                (summary, summary_log) =>
                                {
                                    summary.a_warehouse_summary_log = new List<a_warehouse_summary_log>();
                                    summary.a_warehouse_summary_log.Add(summary_log);
                                    return summary;
                                },
                                new { ItemMasterId = war.ItemMasterId, ItemUomId = war.ItemUomId, WarehouseId = war.Bin.a_zone.WarehouseId },
                                splitOn: "WarehouseSummaryLogId").FirstOrDefault();

                    // An existing warehouse summary is updated to the new total, or to 0 when
                    // nothing qualifies.
                    if(warehouseSummary is not null)
                    {
                        warehouseSummary.Count = inventorySummary == null ? 0 : inventorySummary.TotalQty;
                        warehouseSummary.UpdatedDate = DateTime.Now;
                    }
                    else
                    {
                        // A new warehouse summary requires a positive total.
                        if (inventorySummary is not null && inventorySummary.TotalQty > 0)
                        {
                            // The new row takes the warehouse the entry was grouped by.
                            warehouseSummary = new a_warehouse_summary()
                            {
                                WarehouseId = war.Bin.a_zone.WarehouseId,
                                ItemMasterId = (int)war.ItemMasterId,
                                ItemUomId = (int)war.ItemUomId,
                                Count = inventorySummary.TotalQty,
                                IsActive = true,
                                CreatedDate = DateTime.Now
                            };
                        }
                    }

                    if (warehouseSummary is not null)
                    {
                        // Today's warehouse log is found only when the latest loaded log is dated
                        // today and active.
                        a_warehouse_summary_log warehouseSummaryLog = warehouseSummary.a_warehouse_summary_log.FirstOrDefault(s => s.Date == cur_date && s.IsActive);
                        if (warehouseSummaryLog is not null)
                        {
                            warehouseSummaryLog.Count = inventorySummary == null ? 0 : inventorySummary.TotalQty;
                            warehouseSummaryLog.UpdatedDate = DateTime.Now;
                        }
                        else
                        {
                            // A zero total never produces a new warehouse log.
                            if (inventorySummary is not null && inventorySummary.TotalQty > 0)
                            {
                                // Brought-forward values come from the latest loaded warehouse
                                // log, or null and 0 when none is loaded.
                                var latestSummaryLog = warehouseSummary.a_warehouse_summary_log.Any() ?
                                    warehouseSummary.a_warehouse_summary_log.OrderByDescending(s => s.WarehouseSummaryLogId).FirstOrDefault() : null;

                                warehouseSummaryLog = new a_warehouse_summary_log()
                                {
                                    Date = cur_date,
                                    Count = inventorySummary == null ? 0 : inventorySummary.TotalQty,
                                    BFFromDate = latestSummaryLog == null ? null : latestSummaryLog.Date,
                                    BFCount = latestSummaryLog == null ? 0 : latestSummaryLog.Count,
                                    IsActive = true,
                                    CreatedDate = DateTime.Now
                                };
                                warehouseSummary.a_warehouse_summary_log.Add(warehouseSummaryLog);
                            }
                        }

                        // Collected for the caller. Saving it fires the AfterAction mapping that
                        // links new logs.
                        bulkInsert_War.Add(warehouseSummary);
                    }

                    #endregion

                    // Logged for every warehouse entry, whether or not a summary was collected.
                    log.Log(operation: "Update Warehouse Summary", descriptions: new List<string>
                    {
                        $"Warehouse summary processed and added into list [WarehouseId: {war.Bin.a_zone.WarehouseId}, ItemMasterId: {war.ItemMasterId}]"
                    });
                }

                // Item-master level totals an item and unit across all locations and batches, so
                // its query has no location join.
                foreach (var item in itemMasterSummaries)
                {
                    #region calculate inventory summary for item master summary
                    // compId appears only as a selected constant column, CompanyId. The WHERE
                    // clause filters on item, unit and status alone.
                    CommandText = @$"SELECT ItemMasterId, SUM(Qty) AS TotalQty, @compId AS CompanyId 
                                FROM a_item_serial 
                                WHERE ItemMasterId = @ItemMasterId AND ItemUomId = @ItemUomId
                                    AND IsActive 
                                    AND IsReceived 
                                    AND !IsIssued 
                                    AND !IsDisposed 
                                    AND !IsWriteOff 
                                    AND !IsSold
                                    AND !IsPallet
                                GROUP BY ItemMasterId, ItemUomId";

                    // No qualifying serial row gives null, which is treated as a total of 0 below.
                    inventorySummary = Dapper.SqlMapper.QueryFirstOrDefault<InventorySummaryModel>(connection, CommandText,
                            new { compId = compId, ItemMasterId = item.ItemMasterId, ItemUomId = item.ItemUomId });

                
                    // The item summary is matched on item and unit alone, with the same latest-log
                    // and inner-join rules as the other levels.
                    CommandText = @$"WITH LatestSummaryLog AS (
                                    SELECT ItemMasterSummaryId, MAX(ItemMasterSummaryLogId) AS LatestLogId
                                    FROM a_item_master_summary_log
                                    GROUP BY ItemMasterSummaryId
                                )
                                SELECT a.*, b.*
                                FROM a_item_master_summary a
                                INNER JOIN LatestSummaryLog l ON a.ItemMasterSummaryId = l.ItemMasterSummaryId
                                INNER JOIN a_item_master_summary_log b ON b.ItemMasterSummaryLogId = l.LatestLogId
                                WHERE a.ItemMasterId = @ItemMasterId AND a.ItemUomId = @ItemUomId AND a.IsActive;";

                    // Rows are split at ItemMasterSummaryLogId, and the first matching summary is
                    // used.
                    var itemMasterSummary = Dapper.SqlMapper.Query<a_item_master_summary, a_item_master_summary_log, a_item_master_summary>(connection, CommandText,
                                (summary, summary_log) =>
                                {
                                    summary.a_item_master_summary_log = new List<a_item_master_summary_log>();
                                    summary.a_item_master_summary_log.Add(summary_log);
                                    return summary;
                                },
                                new { ItemMasterId = item.ItemMasterId, ItemUomId = item.ItemUomId },
                                splitOn: "ItemMasterSummaryLogId").FirstOrDefault();

                    // An existing item summary is updated to the new total, or to 0 when nothing
                    // qualifies.
                    if(itemMasterSummary is not null)
                    {
                        itemMasterSummary.Count = inventorySummary == null ? 0 : inventorySummary.TotalQty;
                        itemMasterSummary.UpdatedDate = DateTime.Now;
                    }
                    else
                    {
                        // Creation again requires a positive total.
                        if (inventorySummary is not null && inventorySummary.TotalQty > 0)
                        {
                            // This is the only level that stores CompanyId, taken from compId.
                            itemMasterSummary = new a_item_master_summary()
                            {
                                ItemMasterId = (int)item.ItemMasterId,
                                ItemUomId = (int)item.ItemUomId,
                                Count = inventorySummary.TotalQty,
                                CompanyId = compId,
                                IsActive = true,
                                CreatedDate = DateTime.Now
                            };
                        }
                    }

                    if (itemMasterSummary is not null)
                    {
                        // Today's item log is matched only when the latest loaded log is dated
                        // today and active.
                        a_item_master_summary_log itemMasterSummaryLog = itemMasterSummary.a_item_master_summary_log.FirstOrDefault(x => x.Date == cur_date && x.IsActive);
                        if (itemMasterSummaryLog is not null)
                        {
                            itemMasterSummaryLog.Count = inventorySummary == null ? 0 : inventorySummary.TotalQty;
                            itemMasterSummaryLog.UpdatedDate = DateTime.Now;
                        }
                        else
                        {
                            // A zero total never produces a new item log.
                            if (inventorySummary is not null && inventorySummary.TotalQty > 0)
                            {
                                // Brought-forward values come from the latest loaded item log, or
                                // null and 0 when none exists.
                                var latestSummaryLog = itemMasterSummary.a_item_master_summary_log.Any() ?
                                    itemMasterSummary.a_item_master_summary_log.OrderByDescending(s => s.ItemMasterSummaryLogId).FirstOrDefault() : null;

                                itemMasterSummaryLog = new a_item_master_summary_log()
                                {
                                    Date = cur_date,
                                    Count = inventorySummary == null ? 0 : inventorySummary.TotalQty,
                                    BFFromDate = latestSummaryLog == null ? null : latestSummaryLog.Date,
                                    BFCount = latestSummaryLog == null ? 0 : latestSummaryLog.Count,
                                    IsActive = true,
                                    CreatedDate = DateTime.Now
                                };
                                itemMasterSummary.a_item_master_summary_log.Add(itemMasterSummaryLog);
                            }
                        }

                        // Updated and new item summaries both go into the list returned to the
                        // caller.
                        bulkInsert_Item.Add(itemMasterSummary);
                    }

                    #endregion

                    // Logged for every item entry, even when nothing was collected.
                    log.Log(operation: "Update Item Master Summary", descriptions: new List<string>
                    {
                        $"Item master summary processed and added into list [ItemMasterId: {item.ItemMasterId}]"
                    });
                }


                // Any of the lists may be empty, for example when every key had no stock and no
                // summary. The caller receives unsaved entities and must persist them itself.
                return new SummariesCollectionModel
                {
                    WarehouseSummary = bulkInsert_War,
                    ZoneSummary = bulkInsert_Zone,
                    BinSummary = bulkInsert_Bin,
                    ItemMasterSummary = bulkInsert_Item
                };
            }
            catch (Exception ex)
            {
                // Catches any failure, such as a query error or a missing Bin or zone. The
                // exception text is logged, and the partly built lists are not returned.
                List<string> output = new List<string>
                 {
                    LogHelper.GetExceptionMessage(ex)
                 };

                log.Log("UpdateSummary", output);

                // This null is the same value returned for empty input.
                return null;
            }
        }
    }
}

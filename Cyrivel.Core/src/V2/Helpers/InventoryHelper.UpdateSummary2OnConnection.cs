/*
 * Recomputes stored on-hand counts for items at four levels (warehouse, zone, bin and company-wide
 * item) from the serial rows currently in stock, and keeps one dated log row per summary. The
 * method first reads the current quantities, then the existing summaries, each with its newest
 * log. For each distinct level key it refreshes the count, or creates a summary only when stock is
 * positive. It then updates today's log or appends a new one that carries forward the previous
 * log's date and count. Changes are collected per level and written with bulk merges, whose
 * after-action hooks copy generated summary ids onto the child logs.
 */
using Cyrivel.Data.Model;
using Dapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Cyrivel.Core.V2.Models;
using Z.Dapper.Plus;

namespace Cyrivel.Core.V2.Helpers
{
    public partial class InventoryHelper
    {
        /// <summary>
        /// Every input must carry a Bin with its a_zone loaded, because the grouping and query
        /// parameters read Bin.ZoneId, Bin.BinId and Bin.a_zone.WarehouseId; a missing Bin or zone
        /// throws NullReferenceException. compId scopes only the item-level summaries; warehouse,
        /// zone and bin rows are matched by their own keys.
        /// </summary>
        public static void UpdateSummary2(IEnumerable<SummaryModel> summaries, int compId, DbConnection connection)
        {
            // Empty input returns before any context or query is created, so no empty IN list
            // reaches the database. summaries is enumerated again by every later Select and
            // GroupBy, so it has to be a sequence that yields the same items each time.
            if (summaries.ToList().Count == 0)
            {
                return;
            }
            // The context wraps the caller's connection, and the mappings configured below govern
            // the bulk merges at the end of this block.
            using (var context = new DapperPlusContext(connection))
            {
                // Taken once, so every log row touched in this call is matched against and stamped
                // with the same date, even if the call runs past midnight. Today has a zero time
                // part, so a log's Date must also carry no time for the equality matches below to
                // hit.
                DateTime cur_date = DateTime.Today;
                // Each mapping names the table and identity column and ignores the log collection,
                // so the parent merge writes only summary columns. The after-action runs once a
                // summary row is written and its identity is known, and copies that id into each
                // child log's foreign key. The later AlsoBulkMerge of logs depends on this, since
                // a newly created summary has no id before its merge.
                context.Entity<a_warehouse_summary>()
                    .Table("a_warehouse_summary")
                    .Identity(x => x.WarehouseSummaryId)
                    .Ignore(x => x.a_warehouse_summary_log)
                    .AfterAction((ActionType, x) =>
                    {
                        // Only insert and merge actions copy the id; the BulkMerge calls at the
                        // end produce merge actions.
                        if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                        {
                            x.a_warehouse_summary_log.ToList().ForEach(s =>
                            {
                                s.WarehouseSummaryId = x.WarehouseSummaryId;
                            });
                        }
                    });
                // Same setup for zone summaries, linking logs through ZoneSummaryId.
                context.Entity<a_zone_summary>()
                    .Table("a_zone_summary")
                    .Identity(x => x.ZoneSummaryId)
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
                // Same setup for bin summaries, linking logs through BinSummaryId.
                context.Entity<a_bin_summary>()
                    .Table("a_bin_summary")
                    .Identity(x => x.BinSummaryId)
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
                // Same setup for company-wide item summaries, linking logs through
                // ItemMasterSummaryId.
                context.Entity<a_item_master_summary>()
                    .Table("a_item_master_summary")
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

                // One list per level collects the summaries that were refreshed or created; a
                // level is merged only if its list ends up non-empty.
                var wh_summary_toupsert = new List<a_warehouse_summary>();
                var zone_summary_toupsert = new List<a_zone_summary>();
                var bin_summary_toupsert = new List<a_bin_summary>();
                var im_summary_toupsert = new List<a_item_master_summary>();

                // Builds one model per distinct key: item and warehouse, item and zone, or item
                // alone. The first entry of each group supplies the Bin, which is read only for
                // its WarehouseId or ZoneId. Example: inputs for item 5 in bins 1 and 2 of zone
                // 10, and in bin 3 of zone 11 in the same warehouse, give one warehouse key, two
                // zone keys, three bin keys and one item key.
                var wh_summary_group = summaries.GroupBy(x => new { x.ItemMasterId, x.Bin.a_zone.WarehouseId }).Select(f => new SummaryModel { Bin = f.FirstOrDefault().Bin, ItemMasterId = f.FirstOrDefault().ItemMasterId }).ToList();
                var zone_summary_group = summaries.GroupBy(x => new { x.ItemMasterId, x.Bin.ZoneId }).Select(f => new SummaryModel { Bin = f.FirstOrDefault().Bin, ItemMasterId = f.FirstOrDefault().ItemMasterId }).ToList();
                var im_summary_group = summaries.GroupBy(x => new { x.ItemMasterId }).Select(f => new SummaryModel { ItemMasterId = f.FirstOrDefault().ItemMasterId }).ToList();                
                // Active base unit of measure per item, used only to fill ItemUomId on newly
                // created summaries; an item without one gets ItemUomId 1 there.
                var cur_uom = connection.Query<a_item_uom>(@"select * from a_item_uom where ItemMasterId in @ItemMasterIds && IsBase && IsActive", new { ItemMasterIds = summaries.Select(x => x.ItemMasterId) }).ToList();
                var im_cur_qty = new List<InventorySummaryModel>();

                // Company-wide on-hand stock counts serial rows that are active and received and
                // are not issued, disposed, written off, sold or pallet rows. The same stock
                // filter is repeated in the three level queries below, so any change to what
                // counts as stock must be made in all four.
                string sql = $"select ItemMasterId, Qty ";
                sql += $"from a_item_serial ";
                sql += $"where ItemMasterId in @ItemMasterIds ";
                sql += $"and IsActive and IsReceived and not IsIssued ";
                sql += $"and not IsDisposed and not IsWriteOff and not IsSold and not IsPallet";
                // Quantities are summed per item in memory and tagged with compId, so the item
                // loop's CompanyId match finds them. Example: two rows for item 5 with Qty 3 and 4
                // become one entry with TotalQty 7.
                im_cur_qty = connection.Query<InventorySummaryModel>(sql, new { ItemMasterIds = summaries.Select(x => x.ItemMasterId) })
                .ToList()
                .GroupBy(x => new { x.ItemMasterId })
                .Select(grp => new InventorySummaryModel { ItemMasterId = grp.FirstOrDefault().ItemMasterId, TotalQty = grp.Sum(d => d.Qty), CompanyId = compId }).ToList();

                var wh_cur_qty = new List<InventorySummaryModel>();
                var zone_cur_qty = new List<InventorySummaryModel>();
                var bin_cur_qty = new List<InventorySummaryModel>();

                // Warehouse stock joins each serial through its bin and zone to get WarehouseId.
                // Item ids and warehouse ids are filtered as two independent IN lists, so pairs
                // absent from the input can come back too. Those pairs are summed but never read,
                // because the loop matches on item and warehouse together.
                sql = $"select a.ItemMasterId, a.Qty, c.WarehouseId ";
                sql += $"from a_item_serial a ";
                sql += $"inner join a_bin b on a.BinId = b.BinId ";
                sql += $"inner join a_zone c on b.ZoneId = c.ZoneId ";
                sql += $"where a.ItemMasterId in @ItemMasterIds and c.WarehouseId in @WarehouseIds ";
                sql += $"and a.IsActive and IsReceived and not IsIssued ";
                sql += $"and not IsDisposed and not IsWriteOff and not IsSold and not IsPallet";
                // A key with no stock rows gets no entry here, and the loop below reads that as
                // zero.
                wh_cur_qty = connection.Query<InventorySummaryModel>(sql, new { ItemMasterIds = summaries.Select(x => x.ItemMasterId), WarehouseIds = summaries.Select(x => x.Bin.a_zone.WarehouseId) })
                .ToList()
                .GroupBy(x => new { x.WarehouseId, x.ItemMasterId })
                .Select(grp => new InventorySummaryModel { TotalQty = grp.Sum(d => d.Qty), ItemMasterId = grp.FirstOrDefault().ItemMasterId, WarehouseId = grp.FirstOrDefault().WarehouseId }).ToList();

                // Zone stock needs only the bin join, because the bin row holds ZoneId.
                sql = $"select a.ItemMasterId, a.Qty, b.ZoneId ";
                sql += $"from a_item_serial a ";
                sql += $"inner join a_bin b on a.BinId = b.BinId ";
                sql += $"where a.ItemMasterId in @ItemMasterIds and b.ZoneId in @ZoneIds ";
                sql += $"and a.IsActive and IsReceived and not IsIssued ";
                sql += $"and not IsDisposed and not IsWriteOff and not IsSold and not IsPallet";
                zone_cur_qty = connection.Query<InventorySummaryModel>(sql, new { ItemMasterIds = summaries.Select(x => x.ItemMasterId), ZoneIds = summaries.Select(x => x.Bin.ZoneId) })
                .ToList()
                .GroupBy(x => new { x.ZoneId, x.ItemMasterId })
                .Select(grp => new InventorySummaryModel { TotalQty = grp.Sum(d => d.Qty), ItemMasterId = grp.FirstOrDefault().ItemMasterId, ZoneId = grp.FirstOrDefault().ZoneId }).ToList();

                // Bin stock needs no join, because BinId is on the serial row itself.
                sql = $"select ItemMasterId, Qty, BinId ";
                sql += $"from a_item_serial ";
                sql += $"where ItemMasterId in @ItemMasterIds and BinId in @BinIds ";
                sql += $"and IsActive and IsReceived and not IsIssued ";
                sql += $"and not IsDisposed and not IsWriteOff and not IsSold and not IsPallet";
                bin_cur_qty = connection.Query<InventorySummaryModel>(sql, new { ItemMasterIds = summaries.Select(x => x.ItemMasterId), BinIds = summaries.Select(x => x.Bin.BinId) })
                .ToList()
                .GroupBy(x => new { x.BinId, x.ItemMasterId })
                .Select(grp => new InventorySummaryModel { TotalQty = grp.Sum(d => d.Qty), ItemMasterId = grp.FirstOrDefault().ItemMasterId, BinId = grp.FirstOrDefault().BinId }).ToList();

                // Loads each active existing summary with only its newest log. The correlated
                // subquery picks the log with the highest log id, and the inner join drops
                // summaries that have no log at all, so the loop treats such a summary as absent.
                // splitOn marks where the log columns begin in the select * row, so each row maps
                // to two objects.
                var wh_summary_logs = connection.Query<a_warehouse_summary, a_warehouse_summary_log, a_warehouse_summary>(
                $"select * from a_warehouse_summary a inner join a_warehouse_summary_log b on b.WarehouseSummaryLogId = (select c.WarehouseSummaryLogId from a_warehouse_summary_log c where a.WarehouseSummaryId = c.WarehouseSummaryId order by c.WarehouseSummaryLogId desc limit 1) where a.ItemMasterId in @ItemMasterIds and a.WarehouseId in @WarehouseIds and a.IsActive",
                (summary, summary_log) =>
                {
                    // Each summary gets a fresh list holding just that newest log, which the loop
                    // reads both as today's log and as the carry-forward source. A log added later
                    // joins this same list, which AlsoBulkMerge then writes.
                    summary.a_warehouse_summary_log = new List<a_warehouse_summary_log>();
                    summary.a_warehouse_summary_log.Add(summary_log);
                    return summary;
                },
                new { ItemMasterIds = summaries.Select(x => x.ItemMasterId), WarehouseIds = summaries.Select(x => x.Bin.a_zone.WarehouseId) },
                splitOn: "WarehouseSummaryLogId").ToList();
                // Same newest-log load for zone summaries, filtered by item and zone ids.
                var zone_summary_logs = connection.Query<a_zone_summary, a_zone_summary_log, a_zone_summary>(
                $"select * from a_zone_summary a inner join a_zone_summary_log b on b.ZoneSummaryLogId = (select c.ZoneSummaryLogId from a_zone_summary_log c where a.ZoneSummaryId = c.ZoneSummaryId order by c.ZoneSummaryLogId desc limit 1) where a.ItemMasterId in @ItemMasterIds and a.ZoneId in @ZoneIds and a.IsActive",
                (summary, summary_log) =>
                {
                    summary.a_zone_summary_log = new List<a_zone_summary_log>();
                    summary.a_zone_summary_log.Add(summary_log);
                    return summary;
                },
                new { ItemMasterIds = summaries.Select(x => x.ItemMasterId), ZoneIds = summaries.Select(x => x.Bin.ZoneId) },
                splitOn: "ZoneSummaryLogId").ToList();

                // Same newest-log load for bin summaries, filtered by item and bin ids.
                var bin_summary_logs = connection.Query<a_bin_summary, a_bin_summary_log, a_bin_summary>(
                $"select * from a_bin_summary a inner join a_bin_summary_log b on b.BinSummaryLogId = (select c.BinSummaryLogId from a_bin_summary_log c where a.BinSummaryId = c.BinSummaryId order by c.BinSummaryLogId desc limit 1) where a.ItemMasterId in @ItemMasterIds and a.BinId in @BinIds and a.IsActive",
                (summary, summary_log) =>
                {
                    summary.a_bin_summary_log = new List<a_bin_summary_log>();
                    summary.a_bin_summary_log.Add(summary_log);
                    return summary;
                },
                new { ItemMasterIds = summaries.Select(x => x.ItemMasterId), BinIds = summaries.Select(x => x.Bin.BinId) },
                splitOn: "BinSummaryLogId").ToList();

                // Item-level summaries are filtered by company instead of location.
                var im_summary_logs = connection.Query<a_item_master_summary, a_item_master_summary_log, a_item_master_summary>(
                $"select * from a_item_master_summary a inner join a_item_master_summary_log b on b.ItemMasterSummaryLogId = (select c.ItemMasterSummaryLogId from a_item_master_summary_log c where a.ItemMasterSummaryId = c.ItemMasterSummaryId order by c.ItemMasterSummaryLogId desc limit 1) where a.ItemMasterId in @ItemMasterIds and a.CompanyId = @CompId and a.IsActive",
                (summary, summary_log) =>
                {
                    summary.a_item_master_summary_log = new List<a_item_master_summary_log>();
                    summary.a_item_master_summary_log.Add(summary_log);
                    return summary;
                },
                new { ItemMasterIds = summaries.Select(x => x.ItemMasterId), CompId = compId },
                splitOn: "ItemMasterSummaryLogId").ToList();

                // An existing summary always gets its count refreshed, to 0 when no stock row was
                // found, so stock that has run out is recorded. A missing summary is created only
                // when stock is positive, so zero stock never adds rows. The zone, bin and item
                // loops follow the same steps.
                foreach (var model in wh_summary_group)
                {
                    var sum2update = wh_summary_logs.FirstOrDefault(x => x.ItemMasterId == model.ItemMasterId && x.WarehouseId == model.Bin.a_zone.WarehouseId);
                    var cur_sum = wh_cur_qty.FirstOrDefault(x => x.ItemMasterId == model.ItemMasterId && x.WarehouseId == model.Bin.a_zone.WarehouseId);
                    if (sum2update != null)
                    {
                        sum2update.Count = cur_sum == null ? 0 : cur_sum.TotalQty;
                        sum2update.UpdatedDate = DateTime.Now;
                    }
                    else
                    {
                        if (cur_sum != null && cur_sum.TotalQty > 0)
                        {
                            // The new summary's id stays unset, so the merge inserts it and the
                            // after-action then fills its logs' foreign key. The log lookup below
                            // reads a_warehouse_summary_log on this new object, so the entity has
                            // to start with a non-null collection.
                            sum2update = new a_warehouse_summary
                            {
                                WarehouseId = model.Bin.a_zone.WarehouseId,
                                ItemMasterId = (int)model.ItemMasterId,
                                ItemUomId = cur_uom.Any(s => s.ItemMasterId == (int)model.ItemMasterId) ? cur_uom.FirstOrDefault(s => s.ItemMasterId == (int)model.ItemMasterId).ItemUomId : 1,
                                Count = cur_sum.TotalQty,
                                IsActive = true,
                                CreatedDate = DateTime.Now
                            };
                        }
                    }
                    // A null here means no existing summary and no positive stock, so nothing is
                    // written for this key.
                    if (sum2update != null)
                    {
                        // Today's log is matched by date and IsActive. If one is found it is
                        // overwritten with the current count, zero included, so repeated calls on
                        // the same day keep a single log row per summary.
                        var sum_log2update = sum2update.a_warehouse_summary_log.FirstOrDefault(s => s.Date == cur_date && s.IsActive);
                        if (sum_log2update != null)
                        {
                            // The BFFromDate and BFCount set when this log was first created today
                            // are kept; only Count and UpdatedDate change.
                            sum_log2update.Count = cur_sum == null ? 0 : cur_sum.TotalQty;
                            sum_log2update.UpdatedDate = DateTime.Now;
                        }
                        else
                        {
                            // A new log is added only when stock is positive. With zero stock and
                            // no log for today, the summary is still merged with Count 0 but no
                            // log row is written.
                            if (cur_sum != null && cur_sum.TotalQty > 0)
                            {
                                // The carry-forward source is the newest log already held: the one
                                // the query returned for a loaded summary, none for a new one.
                                // Example: yesterday's log with Count 10 and stock of 7 today give
                                // a new log with Count 7, BFFromDate yesterday and BFCount 10;
                                // with no earlier log, BFFromDate is null and BFCount 0.
                                var sum_log_bf = sum2update.a_warehouse_summary_log.Any() ? sum2update.a_warehouse_summary_log.OrderByDescending(s => s.WarehouseSummaryLogId).FirstOrDefault() : null;
                                sum_log2update = new a_warehouse_summary_log
                                {
                                    Date = cur_date,
                                    Count = cur_sum == null ? 0 : cur_sum.TotalQty,
                                    BFFromDate = sum_log_bf?.Date,
                                    BFCount = sum_log_bf != null ? sum_log_bf.Count : 0,
                                    IsActive = true,
                                    CreatedDate = DateTime.Now
                                };
                                sum2update.a_warehouse_summary_log.Add(sum_log2update);
                            }
                        }
                        // Each key is visited once and resolves to its own summary, so no summary
                        // object is added to the list twice.
                        wh_summary_toupsert.Add(sum2update);
                    }
                }
                // Zone loop: the same steps as the warehouse loop, keyed by item and ZoneId.
                foreach (var model in zone_summary_group)
                {
                    var sum2update = zone_summary_logs.FirstOrDefault(x => x.ItemMasterId == model.ItemMasterId && x.ZoneId == model.Bin.ZoneId);
                    var cur_sum = zone_cur_qty.FirstOrDefault(x => x.ItemMasterId == model.ItemMasterId && x.ZoneId == model.Bin.ZoneId);
                    if (sum2update != null)
                    {
                        sum2update.Count = cur_sum == null ? 0 : cur_sum.TotalQty;
                        sum2update.UpdatedDate = DateTime.Now;
                    }
                    else
                    {
                        if (cur_sum != null && cur_sum.TotalQty > 0)
                        {
                            sum2update = new a_zone_summary
                            {
                                ZoneId = model.Bin.ZoneId,
                                ItemMasterId = (int)model.ItemMasterId,
                                ItemUomId = cur_uom.Any(s => s.ItemMasterId == (int)model.ItemMasterId) ? cur_uom.FirstOrDefault(s => s.ItemMasterId == (int)model.ItemMasterId).ItemUomId : 1,
                                Count = cur_sum.TotalQty,
                                IsActive = true,
                                CreatedDate = DateTime.Now
                            };
                        }
                    }
                    if (sum2update != null)
                    {
                        var sum_log2update = sum2update.a_zone_summary_log.FirstOrDefault(s => s.Date == cur_date && s.IsActive);
                        if (sum_log2update != null)
                        {
                            sum_log2update.Count = cur_sum == null ? 0 : cur_sum.TotalQty;
                            sum_log2update.UpdatedDate = DateTime.Now;
                        }
                        else
                        {
                            if (cur_sum != null && cur_sum.TotalQty > 0)
                            {
                                var sum_log_bf = sum2update.a_zone_summary_log.Any() ? sum2update.a_zone_summary_log.OrderByDescending(s => s.ZoneSummaryLogId).FirstOrDefault() : null;
                                sum_log2update = new a_zone_summary_log
                                {
                                    Date = cur_date,
                                    Count = cur_sum == null ? 0 : cur_sum.TotalQty,
                                    BFFromDate = sum_log_bf?.Date,
                                    BFCount = sum_log_bf != null ? sum_log_bf.Count : 0,
                                    IsActive = true,
                                    CreatedDate = DateTime.Now
                                };
                                sum2update.a_zone_summary_log.Add(sum_log2update);
                            }
                        }
                        zone_summary_toupsert.Add(sum2update);
                    }
                }
                // The bin level walks one input entry per bin and item pair. Each pair is looked
                // up on its own.
                foreach (var model in summaries.GroupBy(x => new { x.ItemMasterId, x.Bin.BinId }).Select(f => f.First()))
                {
                    // Both lookups match item and BinId together, so a stock entry for another bin
                    // of the same item is never used.
                    var sum2update = bin_summary_logs.FirstOrDefault(x => x.ItemMasterId == model.ItemMasterId && x.BinId == model.Bin.BinId);
                    var cur_sum = bin_cur_qty.FirstOrDefault(x => x.ItemMasterId == model.ItemMasterId && x.BinId == model.Bin.BinId);
                    if (sum2update != null)
                    {
                        sum2update.Count = cur_sum == null ? 0 : cur_sum.TotalQty;
                        sum2update.UpdatedDate = DateTime.Now;
                    }
                    else
                    {
                        if (cur_sum != null && cur_sum.TotalQty > 0)
                        {
                            sum2update = new a_bin_summary
                            {
                                BinId = model.Bin.BinId,
                                ItemMasterId = (int)model.ItemMasterId,
                                ItemUomId = cur_uom.Any(s => s.ItemMasterId == (int)model.ItemMasterId) ? cur_uom.FirstOrDefault(s => s.ItemMasterId == (int)model.ItemMasterId).ItemUomId : 1,
                                Count = cur_sum.TotalQty,
                                IsActive = true,
                                CreatedDate = DateTime.Now
                            };
                        }
                    }
                    if (sum2update != null)
                    {
                        var sum_log2update = sum2update.a_bin_summary_log.FirstOrDefault(s => s.Date == cur_date && s.IsActive);
                        if (sum_log2update != null)
                        {
                            sum_log2update.Count = cur_sum == null ? 0 : cur_sum.TotalQty;
                            sum_log2update.UpdatedDate = DateTime.Now;
                        }
                        else
                        {
                            if (cur_sum != null && cur_sum.TotalQty > 0)
                            {
                                var sum_log_bf = sum2update.a_bin_summary_log.Any() ? sum2update.a_bin_summary_log.OrderByDescending(s => s.BinSummaryLogId).FirstOrDefault() : null;
                                sum_log2update = new a_bin_summary_log
                                {
                                    Date = cur_date,
                                    Count = cur_sum == null ? 0 : cur_sum.TotalQty,
                                    BFFromDate = sum_log_bf?.Date,
                                    BFCount = sum_log_bf != null ? sum_log_bf.Count : 0,
                                    IsActive = true,
                                    CreatedDate = DateTime.Now
                                };
                                sum2update.a_bin_summary_log.Add(sum_log2update);
                            }
                        }
                        bin_summary_toupsert.Add(sum2update);
                    }
                }
                // Item loop keyed by item alone. Both lookups also match CompanyId against compId,
                // which every loaded summary meets through the query filter and every quantity
                // entry meets through the tagging above.
                foreach (var model in im_summary_group)
                {
                    var sum2update = im_summary_logs.FirstOrDefault(x => x.ItemMasterId == model.ItemMasterId && x.CompanyId == compId);
                    var cur_sum = im_cur_qty.FirstOrDefault(x => x.ItemMasterId == model.ItemMasterId && x.CompanyId == compId);
                    if (sum2update != null)
                    {
                        sum2update.Count = cur_sum == null ? 0 : cur_sum.TotalQty;
                        sum2update.UpdatedDate = DateTime.Now;
                    }
                    else
                    {
                        if (cur_sum != null && cur_sum.TotalQty > 0)
                        {
                            sum2update = new a_item_master_summary
                            {
                                CompanyId = compId,
                                ItemMasterId = (int)model.ItemMasterId,
                                ItemUomId = cur_uom.Any(s => s.ItemMasterId == (int)model.ItemMasterId) ? cur_uom.FirstOrDefault(s => s.ItemMasterId == (int)model.ItemMasterId).ItemUomId : 1,
                                Count = cur_sum.TotalQty,
                                IsActive = true,
                                CreatedDate = DateTime.Now
                            };
                        }
                    }
                    if (sum2update != null)
                    {
                        var sum_log2update = sum2update.a_item_master_summary_log.FirstOrDefault(s => s.Date == cur_date && s.IsActive);
                        if (sum_log2update != null)
                        {
                            sum_log2update.Count = cur_sum == null ? 0 : cur_sum.TotalQty;
                            sum_log2update.UpdatedDate = DateTime.Now;
                        }
                        else
                        {
                            if (cur_sum != null && cur_sum.TotalQty > 0)
                            {
                                // At this point a loaded summary holds only its newest log, so
                                // that log is the carry-forward source; a new summary holds none,
                                // which gives BFCount 0.
                                var sum_log_bf = sum2update.a_item_master_summary_log.Any() ? sum2update.a_item_master_summary_log.OrderByDescending(s => s.ItemMasterSummaryId).FirstOrDefault() : null;
                                sum_log2update = new a_item_master_summary_log
                                {
                                    Date = cur_date,
                                    Count = cur_sum.TotalQty,
                                    BFFromDate = sum_log_bf?.Date,
                                    BFCount = sum_log_bf != null ? sum_log_bf.Count : 0,
                                    IsActive = true,
                                    CreatedDate = DateTime.Now
                                };
                                sum2update.a_item_master_summary_log.Add(sum_log2update);
                            }
                        }

                        im_summary_toupsert.Add(sum2update);
                    }
                }
                // Each level is merged only when it has rows. BulkMerge inserts new summaries and
                // updates existing ones by identity, the after-action copies ids onto the logs,
                // and AlsoBulkMerge then inserts new logs and updates today's.
                if (wh_summary_toupsert.Count > 0)
                {
                    // The four levels are written one after another and no transaction is opened
                    // here, so unless the caller wraps the call in one, a failure partway leaves
                    // the earlier levels written.
                    context.BulkMerge(wh_summary_toupsert).AlsoBulkMerge(s => s.a_warehouse_summary_log);
                }
                if (zone_summary_toupsert.Count > 0)
                {
                    context.BulkMerge(zone_summary_toupsert).AlsoBulkMerge(s => s.a_zone_summary_log);
                }
                if (bin_summary_toupsert.Count > 0)
                {
                    context.BulkMerge(bin_summary_toupsert).AlsoBulkMerge(s => s.a_bin_summary_log);
                }
                if (im_summary_toupsert.Count > 0)
                {
                    context.BulkMerge(im_summary_toupsert).AlsoBulkMerge(s => s.a_item_master_summary_log);
                }
            }
        }
    }
}

/*
 * Recomputes stored stock totals for each item-and-bin entry and writes them to four summary
 * tables (warehouse, zone, bin and company item), each with a log row dated today. For each entry
 * it sums the live serial quantity in the bin and loads the active summary rows with their logs.
 * It then pushes the bin's change since its stored count up to the warehouse, zone and company
 * totals, while the bin total is set outright. The mappings registered first copy each saved
 * summary's generated id into its log rows, so one merge call writes a summary and then its logs.
 * Entries are saved one at a time, so later entries read totals already raised by earlier ones.
 */
using Cyrivel.Data.Model;
using Cyrivel.Core.V2.Models;
using Dapper;
using System;
using System.Collections.Generic;
using System.Linq;
using Z.Dapper.Plus;

namespace Cyrivel.Core.V2.Helpers
{
    public partial class InventoryHelper
    {
        /// <summary>
        /// Each entry must carry a Bin with its zone loaded, since warehouse, zone and bin ids are
        /// read through summary.Bin; compId scopes only the company-level summary. An empty list
        /// writes nothing, though the mappings are still registered.
        /// </summary>
        public static void UpdateSummary(List<SummaryModel> summaries, int compId)
        {
            try
            {
                // Taken once so every log row matched or created in this call uses the same day,
                // even if the call runs past midnight.
                DateTime cur_date = DateTime.Today;

                // Registers how warehouse summaries are bulk-saved: the identity column receives
                // the generated key and the log collection is kept out of the row itself. After a
                // create, update or merge, the callback stamps that key on every log in the
                // collection, so the chained AlsoBulkMerge below saves logs that point at the
                // right parent, including a parent inserted just before.
                DapperPlusManager.Entity<a_warehouse_summary>().Table("a_warehouse_summary").Identity(x => x.WarehouseSummaryId).Ignore(x => x.a_warehouse_summary_log).AfterAction((ActionType, x) =>
                {
                    if (ActionType == DapperPlusActionKind.Create || ActionType == DapperPlusActionKind.Update || ActionType == DapperPlusActionKind.Merge)
                    {
                        x.a_warehouse_summary_log.ToList().ForEach(s => s.WarehouseSummaryId = x.WarehouseSummaryId);
                    }
                });

                // Same mapping for zone summaries; the callback copies ZoneSummaryId into each
                // zone log.
                DapperPlusManager.Entity<a_zone_summary>().Table("a_zone_summary").Identity(x => x.ZoneSummaryId).Ignore(x => x.a_zone_summary_log).AfterAction((ActionType, x) =>
                {
                    if (ActionType == DapperPlusActionKind.Create || ActionType == DapperPlusActionKind.Update || ActionType == DapperPlusActionKind.Merge)
                    {
                        x.a_zone_summary_log.ToList().ForEach(s => s.ZoneSummaryId = x.ZoneSummaryId);
                    }
                });

                // Same mapping for bin summaries; the callback copies BinSummaryId into each bin
                // log.
                DapperPlusManager.Entity<a_bin_summary>().Table("a_bin_summary").Identity(x => x.BinSummaryId).Ignore(x => x.a_bin_summary_log).AfterAction((ActionType, x) =>
                {
                    if (ActionType == DapperPlusActionKind.Create || ActionType == DapperPlusActionKind.Update || ActionType == DapperPlusActionKind.Merge)
                    {
                        x.a_bin_summary_log.ToList().ForEach(s => s.BinSummaryId = x.BinSummaryId);
                    }
                });

                // Same mapping for company item summaries; the callback copies ItemMasterSummaryId
                // into each log.
                DapperPlusManager.Entity<a_item_master_summary>().Table("a_item_master_summary").Identity(x => x.ItemMasterSummaryId).Ignore(x => x.a_item_master_summary_log).AfterAction((ActionType, x) =>
                {
                    if (ActionType == DapperPlusActionKind.Create || ActionType == DapperPlusActionKind.Update || ActionType == DapperPlusActionKind.Merge)
                    {
                        x.a_item_master_summary_log.ToList().ForEach(s => s.ItemMasterSummaryId = x.ItemMasterSummaryId);
                    }
                });

                // Batches handed to the bulk merges. They are filled and cleared within every pass
                // of the loop, so each holds at most one summary.
                List<a_warehouse_summary> warehouse_summaries = new List<a_warehouse_summary>();
                List<a_zone_summary> zone_summaries = new List<a_zone_summary>();
                List<a_bin_summary> bin_summaries = new List<a_bin_summary>();
                List<a_item_master_summary> item_master_summaries = new List<a_item_master_summary>();

                // Uses the data context's connection and disposes it at the end of the block;
                // Dapper opens it as each call needs.
                using (var connection = new CyrivelDataEntities().Database.Connection)
                {
                    foreach (SummaryModel summary in summaries)
                    {
                        // Each result row pairs an active warehouse summary for this item and the
                        // bin's warehouse with one of its log rows, so a summary with three logs
                        // comes back as three rows.
                        string query = "select * from a_warehouse_summary a inner join a_warehouse_summary_log b on a.WarehouseSummaryId = b.WarehouseSummaryId where a.ItemMasterId = @ItemMasterId and a.WarehouseId = @WarehouseId and a.IsActive";

                        // Multi-mapping callback: gives each row's summary object a fresh list
                        // holding only that row's log; the rows are regrouped per summary further
                        // down.
                        Func<a_warehouse_summary, a_warehouse_summary_log, a_warehouse_summary> add = new Func<a_warehouse_summary, a_warehouse_summary_log, a_warehouse_summary>((z, summary_log) =>
                        {
                            z.a_warehouse_summary_log = new List<a_warehouse_summary_log>();
                            z.a_warehouse_summary_log.Add(summary_log);
                            return z;
                        });
                        
                        // splitOn names the column where the log half of each joined row begins;
                        // columns before it fill the summary, the rest fill the log.
                        List<a_warehouse_summary> list = connection.Query(query, add, new { ItemMasterId = summary.ItemMasterId, WarehouseId = summary.Bin.a_zone.WarehouseId }, splitOn: "WarehouseSummaryLogId").ToList();
                        
                        // Same load for the zone level, keyed by the bin's zone.
                        string query1 = "select * from a_zone_summary a inner join a_zone_summary_log b on a.ZoneSummaryId = b.ZoneSummaryId where a.ItemMasterId = @ItemMasterId and a.ZoneId = @ZoneId and a.IsActive";

                        Func<a_zone_summary, a_zone_summary_log, a_zone_summary> add1 = new Func<a_zone_summary, a_zone_summary_log, a_zone_summary>((z, summary_log) =>
                        {
                            z.a_zone_summary_log = new List<a_zone_summary_log>();
                            z.a_zone_summary_log.Add(summary_log);
                            return z;
                        });

                        List<a_zone_summary> list1 = connection.Query(query1, add1, new { ItemMasterId = summary.ItemMasterId, ZoneId = summary.Bin.ZoneId }, splitOn: "ZoneSummaryLogId").ToList();

                        string query2 = "select * from a_bin_summary a inner join a_bin_summary_log b on a.BinSummaryId = b.BinSummaryId where a.ItemMasterId = @ItemMasterId and a.BinId = @BinId and a.IsActive";

                        Func<a_bin_summary, a_bin_summary_log, a_bin_summary> add2 = new Func<a_bin_summary, a_bin_summary_log, a_bin_summary>((z, summary_log) =>
                        {
                            z.a_bin_summary_log = new List<a_bin_summary_log>();
                            z.a_bin_summary_log.Add(summary_log);
                            return z;
                        });

                        // Bin-level load, keyed by the bin itself.
                        var list2 = connection.Query(query2, add2, new { ItemMasterId = summary.ItemMasterId, BinId = summary.Bin.BinId }, splitOn: "BinSummaryLogId").ToList();

                        string query3 = "select * from a_item_master_summary a inner join a_item_master_summary_log b on a.ItemMasterSummaryId = b.ItemMasterSummaryId where a.ItemMasterId = @ItemMasterId and a.CompanyId = @CompId and a.IsActive";

                        Func<a_item_master_summary, a_item_master_summary_log, a_item_master_summary> add3 = new Func<a_item_master_summary, a_item_master_summary_log, a_item_master_summary>((z, summary_log) =>
                        {
                            z.a_item_master_summary_log = new List<a_item_master_summary_log>();
                            z.a_item_master_summary_log.Add(summary_log);
                            return z;
                        });

                        // Company-level load, keyed by the item and compId rather than by any
                        // location.
                        var list3 = connection.Query(query3, add3, new { ItemMasterId = summary.ItemMasterId, CompId = compId }, splitOn: "ItemMasterSummaryLogId").ToList();


                        #region warehouse

                        // Quantity of the item held in this bin: only serial rows that are active
                        // and received count, and rows that are issued, disposed, written off,
                        // sold or flagged as pallets are left out.
                        string sql = "select sum(Qty) from a_item_serial where ItemMasterId = @ItemMasterId ";
                        sql += "and BinId = @BinId and IsActive and IsReceived and not IsIssued and not IsDisposed and not IsWriteOff and not IsSold and not IsPallet";
                        int qty = connection.ExecuteScalar<int>(sql, new { ItemMasterId = summary.ItemMasterId, BinId = summary.Bin.BinId });

                        #region pick from db

                        // Folds the one-row-per-log results back into one summary whose log list
                        // holds all its logs. Single holds because the mapping callback put
                        // exactly one log on each row. When several active summaries match, only
                        // the first group in row order is used; no rows gives null, and a new
                        // summary is built below.
                        a_warehouse_summary warehouse_summary = list.GroupBy(x => x.WarehouseSummaryId)
                                               .Select(g =>
                                               {
                                                   var r = g.First();
                                                   r.a_warehouse_summary_log = g.Select(p => p.a_warehouse_summary_log.Single()).ToList();

                                                   return r;
                                               })
                                               .FirstOrDefault();

                        // Same regrouping for the zone rows; the bin and company results below
                        // follow it too.
                        a_zone_summary zone_summary = list1.GroupBy(x => x.ZoneSummaryId)
                                               .Select(g =>
                                               {
                                                   var r = g.First();
                                                   r.a_zone_summary_log = g.Select(p => p.a_zone_summary_log.Single()).ToList();

                                                   return r;
                                               })
                                               .FirstOrDefault();

                        a_bin_summary bin_summary = list2.GroupBy(x => x.BinSummaryId)
                                               .Select(g =>
                                               {
                                                   var r = g.First();
                                                   r.a_bin_summary_log = g.Select(p => p.a_bin_summary_log.Single()).ToList();

                                                   return r;
                                               })
                                               .FirstOrDefault();

                        a_item_master_summary item_master_summary = list3.GroupBy(x => x.ItemMasterSummaryId)
                                               .Select(g =>
                                               {
                                                   var r = g.First();
                                                   r.a_item_master_summary_log = g.Select(p => p.a_item_master_summary_log.Single()).ToList();

                                                   return r;
                                               })
                                               .FirstOrDefault();

                        // Active base unit rows for the item. Every row already matches
                        // ItemMasterId, so the Any checks below only test whether one exists; the
                        // first row's ItemUomId is used, else 1.
                        var uoms = connection.Query<a_item_uom>("select * from a_item_uom where ItemMasterId = @ItemMasterId && IsBase && IsActive", new { ItemMasterId = summary.ItemMasterId }, buffered: true).ToList();

                        #endregion

                        #region main

                        // Warehouse, zone and company counts add to the stored value. For example,
                        // bins holding 5 and 3 units of one item in the same warehouse raise the
                        // warehouse count by 8 over two entries.
                        // Change in this bin's stock since its stored count.
                        decimal delta = qty - (bin_summary != null ? bin_summary.Count : 0);
                        // An existing warehouse total moves by delta, not by qty. For example,
                        // with a stored bin count of 5 and serials now summing to 8, delta is 3
                        // and a stored warehouse total of 20 becomes 23; if the bin had no
                        // summary, delta is the full qty.
                        if (warehouse_summary != null)
                        {
                            warehouse_summary.Count += delta;
                            warehouse_summary.UpdatedDate = DateTime.Now;
                        }
                        else
                        {
                            // With no stored warehouse summary, the new one starts at this bin's
                            // qty alone.
                            warehouse_summary = new a_warehouse_summary
                            {
                                WarehouseId = summary.Bin.a_zone.WarehouseId,
                                ItemMasterId = (int)summary.ItemMasterId,
                                ItemUomId = uoms.Any(s => s.ItemMasterId == summary.ItemMasterId) ? uoms.FirstOrDefault().ItemUomId : 1,
                                Count = qty,
                                IsActive = true,
                                CreatedDate = DateTime.Now
                            };
                        }

                        // Today's active log row, matched on the exact date captured at the start.
                        a_warehouse_summary_log warehouse_summary_log = warehouse_summary.a_warehouse_summary_log.FirstOrDefault(s => s.Date == cur_date && s.IsActive);
                        
                        if (warehouse_summary_log != null)
                        {
                            // Today's log moves with the total, so a second entry for the same
                            // warehouse on one day adds to this row rather than making another.
                            warehouse_summary_log.Count += delta;
                            warehouse_summary_log.UpdatedDate = DateTime.Now;
                        }
                        else
                        {
                            // The newest log by id supplies the brought-forward values for the new
                            // day's row; with no logs, BFFromDate stays null and BFCount is 0.
                            a_warehouse_summary_log last = warehouse_summary.a_warehouse_summary_log.Any() ? warehouse_summary.a_warehouse_summary_log.OrderByDescending(s => s.WarehouseSummaryLogId).First() : null;

                            // Example: if the newest log is from an earlier day with Count 12, the
                            // new row gets BFCount 12, BFFromDate that day, and Count set to this
                            // bin's qty.
                            warehouse_summary_log = new a_warehouse_summary_log
                            {
                                Date = cur_date,
                                BFFromDate = last?.Date,
                                BFCount = last != null ? last.Count : 0,
                                Count = qty,
                                IsActive = true,
                                CreatedDate = DateTime.Now
                            };
                            // Added to the summary's collection so the chained log merge saves it
                            // and the mapping callback sets its parent id.
                            warehouse_summary.a_warehouse_summary_log.Add(warehouse_summary_log);
                        }

                        // Queued for the merge at the end of this pass.
                        warehouse_summaries.Add(warehouse_summary);

                        #endregion

                        #endregion

                        #region zone

                        // The zone total follows the warehouse rule: an existing total moves by
                        // delta, and a new one starts at qty.
                        if (zone_summary != null)
                        {
                            zone_summary.Count += delta;
                            zone_summary.UpdatedDate = DateTime.Now;
                        }
                        else
                        {
                            zone_summary = new a_zone_summary
                            {
                                ZoneId = summary.Bin.ZoneId,
                                ItemMasterId = (int)summary.ItemMasterId,
                                ItemUomId = uoms.Any(s => s.ItemMasterId == summary.ItemMasterId) ? uoms.FirstOrDefault().ItemUomId : 1,
                                Count = qty,
                                IsActive = true,
                                CreatedDate = DateTime.Now
                            };
                        }

                        // Today's zone log moves by delta; otherwise a new row carries forward the
                        // newest log's date and count.
                        a_zone_summary_log zone_summary_log = zone_summary.a_zone_summary_log.FirstOrDefault(s => s.Date == cur_date && s.IsActive);

                        if (zone_summary_log != null)
                        {
                            zone_summary_log.Count += delta;
                            zone_summary_log.UpdatedDate = DateTime.Now;
                        }
                        else
                        {
                            a_zone_summary_log last = zone_summary.a_zone_summary_log.Any() ? zone_summary.a_zone_summary_log.OrderByDescending(s => s.ZoneSummaryLogId).First() : null;

                            zone_summary_log = new a_zone_summary_log
                            {
                                Date = cur_date,
                                BFFromDate = last?.Date,
                                BFCount = last != null ? last.Count : 0,
                                Count = qty,
                                IsActive = true,
                                CreatedDate = DateTime.Now
                            };
                            zone_summary.a_zone_summary_log.Add(zone_summary_log);
                        }

                        zone_summaries.Add(zone_summary);

                        #endregion

                        #region bin

                        // Unlike the higher levels, the bin total is replaced by the fresh qty,
                        // which makes the next delta measure only new movement. Example: stored 5
                        // and qty 8 sets the bin to 8, and a rerun with unchanged serials gives
                        // delta 0.
                        if (bin_summary != null)
                        {
                            bin_summary.Count = qty;
                            bin_summary.UpdatedDate = DateTime.Now;
                        }
                        else
                        {
                            bin_summary = new a_bin_summary
                            {
                                BinId = summary.Bin.BinId,
                                ItemMasterId = (int)summary.ItemMasterId,
                                ItemUomId = uoms.Any(s => s.ItemMasterId == summary.ItemMasterId) ? uoms.FirstOrDefault().ItemUomId : 1,
                                Count = qty,
                                IsActive = true,
                                CreatedDate = DateTime.Now
                            };
                        }

                        a_bin_summary_log bin_summary_log = bin_summary.a_bin_summary_log.FirstOrDefault(s => s.Date == cur_date && s.IsActive);

                        if (bin_summary_log != null)
                        {
                            // Today's bin log also holds the absolute quantity rather than a
                            // running sum.
                            bin_summary_log.Count = qty;
                            bin_summary_log.UpdatedDate = DateTime.Now;
                        }
                        else
                        {
                            // Brought-forward values come from the newest bin log by id, as at the
                            // other levels.
                            a_bin_summary_log last = bin_summary.a_bin_summary_log.Any() ? bin_summary.a_bin_summary_log.OrderByDescending(s => s.BinSummaryLogId).First() : null;

                            bin_summary_log = new a_bin_summary_log
                            {
                                Date = cur_date,
                                BFFromDate = last?.Date,
                                BFCount = last != null ? last.Count : 0,
                                Count = qty,
                                IsActive = true,
                                CreatedDate = DateTime.Now
                            };
                            bin_summary.a_bin_summary_log.Add(bin_summary_log);
                        }

                        bin_summaries.Add(bin_summary);

                        #endregion

                        #region item

                        // Company-wide total for the item, moved by delta from each bin reported
                        // under compId.
                        if (item_master_summary != null)
                        {
                            item_master_summary.Count += delta;
                            item_master_summary.UpdatedDate = DateTime.Now;
                        }
                        else
                        {
                            item_master_summary = new a_item_master_summary
                            {
                                CompanyId = compId,
                                ItemMasterId = (int)summary.ItemMasterId,
                                ItemUomId = uoms.Any(s => s.ItemMasterId == summary.ItemMasterId) ? uoms.FirstOrDefault().ItemUomId : 1,
                                Count = qty,
                                IsActive = true,
                                CreatedDate = DateTime.Now
                            };
                        }

                        // The company log follows the warehouse pattern: today's row moves by
                        // delta, or a new row gets brought-forward values.
                        a_item_master_summary_log item_master_summary_log = item_master_summary.a_item_master_summary_log.FirstOrDefault(s => s.Date == cur_date && s.IsActive);

                        if (item_master_summary_log != null)
                        {
                            item_master_summary_log.Count += delta;
                            item_master_summary_log.UpdatedDate = DateTime.Now;
                        }
                        else
                        {
                            a_item_master_summary_log last = item_master_summary.a_item_master_summary_log.Any() ? item_master_summary.a_item_master_summary_log.OrderByDescending(s => s.ItemMasterSummaryLogId).First() : null;

                            item_master_summary_log = new a_item_master_summary_log
                            {
                                Date = cur_date,
                                BFFromDate = last?.Date,
                                BFCount = last != null ? last.Count : 0,
                                Count = qty,
                                IsActive = true,
                                CreatedDate = DateTime.Now
                            };
                            item_master_summary.a_item_master_summary_log.Add(item_master_summary_log);
                        }

                        // Queued for the merge at the end of this pass.
                        item_master_summaries.Add(item_master_summary);

                        #endregion

                        // Saved inside the loop, each summary before its logs, so the next entry's
                        // queries read the totals just written. If these merges ran once after the
                        // loop, two bins in one warehouse would both start from the same stored
                        // total. BulkMerge upserts by the mapped identity.
                        connection.BulkMerge(warehouse_summaries).AlsoBulkMerge(s => s.a_warehouse_summary_log);
                        connection.BulkMerge(zone_summaries).AlsoBulkMerge(s => s.a_zone_summary_log);
                        connection.BulkMerge(bin_summaries).AlsoBulkMerge(s => s.a_bin_summary_log);
                        connection.BulkMerge(item_master_summaries).AlsoBulkMerge(s => s.a_item_master_summary_log);

                        // Emptied so the next entry's merges write only its own four summaries.
                        warehouse_summaries.Clear();
                        zone_summaries.Clear();
                        bin_summaries.Clear();
                        item_master_summaries.Clear();
                    }
                }
            }
            catch(Exception ex)
            {
                // Rethrows the original exception with its stack trace. No transaction is opened
                // here, so merges already made for earlier entries are not undone by this handler.
                throw;
            }
        }
    }
}

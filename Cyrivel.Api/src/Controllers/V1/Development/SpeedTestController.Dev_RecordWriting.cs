/*
 * Generates a batch of test item serials, bulk-inserts them, and then runs them through a
 * receiving flow. That flow marks the serials received, adds their quantities to warehouse, zone
 * and bin stock summaries with a daily log, and records item transactions and system log rows. All
 * of it happens inside one GET action on a single connection, and only when mode is 1. Any other
 * mode value falls through to a success response without touching the database. Dapper Plus
 * mappings are registered first so that parent identities reach child rows in the bulk writes at
 * the end. Any exception becomes an unsuccessful Query_Serial instead of propagating.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Z.Dapper.Plus;

namespace Cyrivel.Api.Controllers.V1.Development
{
    public partial class SpeedTestController : Controller
    {
        /// <summary>
        /// Development_Record Writing
        /// </summary>
        [Route("Dev_RecordWriting")]
        [HttpGet]
        public async Task<Query_Serial> Dev_RecordWriting(int totalrecords, int mode)
        {
            // The response object is created up front so the success path and the catch block fill
            // and return the same instance.
            var _queryResponse = new Query_Serial();

            try
            {
                // Only mode 1 does any work; for any other value the method goes straight to
                // reporting success with nothing generated or written.
                if (mode == 1)
                {
                    #region Dapper Plus

                    // Maps a_item_tran with ItemTranId as identity and leaves the detail
                    // collection out of the column list. After each insert or merge, the new
                    // ItemTranId is copied into every detail row, so the later AlsoBulkInsert
                    // writes the right foreign key. These registrations go through the static
                    // DapperPlusManager and run again on every call.
                    DapperPlusManager.Entity<a_item_tran>().Table("a_item_tran")
                        .Identity(x => x.ItemTranId).Ignore(x => x.a_item_tran_detail)
                        .AfterAction((ActionType, x) =>
                        {
                            // Only insert and merge actions trigger the copy; for other action
                            // kinds the child rows keep whatever parent id they already hold.
                            if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                x.a_item_tran_detail.ToList().ForEach(s => s.ItemTranId = x.ItemTranId);
                        });

                    // Same identity-and-children mapping for warehouse summaries, so merged logs
                    // receive the summary's WarehouseSummaryId.
                    DapperPlusManager.Entity<a_warehouse_summary>().Table("a_warehouse_summary")
                        .Identity(x => x.WarehouseSummaryId).Ignore(x => x.a_warehouse_summary_log)
                        .AfterAction((ActionType, x) =>
                        {
                            if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                x.a_warehouse_summary_log.ToList().ForEach(s => s.WarehouseSummaryId = x.WarehouseSummaryId);
                        });

                    // Same mapping for zone summaries and their logs.
                    DapperPlusManager.Entity<a_zone_summary>().Table("a_zone_summary")
                        .Identity(x => x.ZoneSummaryId).Ignore(x => x.a_zone_summary_log)
                        .AfterAction((ActionType, x) =>
                        {
                            if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                x.a_zone_summary_log.ToList().ForEach(s => s.ZoneSummaryId = x.ZoneSummaryId);
                        });

                    // Same mapping for bin summaries and their logs.
                    DapperPlusManager.Entity<a_bin_summary>().Table("a_bin_summary")
                        .Identity(x => x.BinSummaryId).Ignore(x => x.a_bin_summary_log)
                        .AfterAction((ActionType, x) =>
                        {
                            if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                x.a_bin_summary_log.ToList().ForEach(s => s.BinSummaryId = x.BinSummaryId);
                        });

                    #endregion Dapper Plus

                    // One connection serves every read and write below; no transaction is opened,
                    // so rows written before a failure stay in the database.
                    using (var conn = GetConnection())
                    {
                        // Holds the generated serials; it is the bulk-insert source and also the
                        // source of the serial strings looked up again after the insert.
                        var _serialList = new List<a_item_serial>();
                        var _rnd = new Random();

                        #region Generate Serial

                        // Loads every ItemMasterId; if the table is empty, Next(0) returns 0 and
                        // indexing the empty array throws, which the catch turns into an
                        // unsuccessful response.
                        int[] _skuArr = conn.Query<int>("select ItemMasterId from a_item_master").ToArray();
                        // The index is drawn once before the loop, so every serial in this batch
                        // gets the same ItemMasterId.
                        int _rn = _rnd.Next(_skuArr.Length);
                        for (int i = 0; i < totalrecords; i++)
                        {
                            // Serial and EncodedEPC join the current time, down to ten-thousandths
                            // of a second, with a random non-negative int. Every serial has Qty 1
                            // and BinId 2, which is the bin the stock-take query below reads.
                            var _serial = new a_item_serial
                            {
                                Serial = DateTime.Now.ToString("HHmmssffff") + _rnd.Next().ToString(),
                                EncodedEPC = DateTime.Now.ToString("HHmmssffff") + _rnd.Next().ToString(),
                                Qty = 1,
                                BinId = 2,
                                ItemMasterId = _skuArr[_rn],
                                ItemUomId = 1,
                                CreatedBy = 1,
                                CreatedDate = DateTime.Now,
                                PrintedCount = 0,
                                IsActive = true
                            };

                            _serialList.Add(_serial);
                        }

                        // Inserts all generated serials in one bulk call; their ItemSerialId
                        // values are read back further down by serial string.
                        conn.BulkInsert(_serialList);

                        #endregion Generate Serial

                        // Parent
                        var TransactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                        // Today's date at midnight, used to find or create each summary's log row
                        // for today.
                        DateTime cur_date = DateTime.Today;
                        // Serial strings of this batch, passed to the IN clause that reloads the
                        // rows with their database ids.
                        var _serialArray = _serialList.Select(s => s.Serial).ToList(); // Incoming Serial

                        // Child
                        var _warehouseSummaryList = new List<a_warehouse_summary>();
                        // These lists collect the objects for the bulk writes at the end; each SKU
                        // adds one entry to each summary list.
                        var _zoneSummaryList = new List<a_zone_summary>();
                        var _binSummaryList = new List<a_bin_summary>();
                        var _itemTranList = new List<a_item_tran>();
                        // One system log entry is added per reloaded serial.
                        var _systemLogList = new List<a_system_log>();

                        #region Stock Takes

                        // Loads bin 2 with its zone and warehouse; splitOn marks where the zone
                        // and warehouse columns start, and the mapper links them as
                        // bin.a_zone.a_warehouse. If bin 2 does not exist, FirstOrDefault gives
                        // null and the next bin.a_zone access throws into the catch.
                        var bin = conn.Query<a_bin, a_zone, a_warehouse, a_bin>("select * from a_bin a inner join a_zone b on a.ZoneId = b.ZoneId inner join a_warehouse c on b.WarehouseId = c.WarehouseId where a.BinId = 2",
                            (bin, zone, warehouse) =>
                            {
                                bin.a_zone = new a_zone(); bin.a_zone = zone;
                                zone.a_warehouse = new a_warehouse(); zone.a_warehouse = warehouse;
                                return bin;
                            },
                            splitOn: "ZoneId, WarehouseId").FirstOrDefault();

                        // Finds the company owning the bin's warehouse by joining warehouse,
                        // entity, entity group and company; the id is stamped on every system log
                        // row, and is 0 when nothing matches.
                        int _companyId = conn.QueryFirstOrDefault<int>("select a.CompanyId from a_company a inner join a_entity_group b on b.Companyid = a.CompanyId inner join a_entity c on c.EntityGroupId = b.EntityGroupId inner join a_warehouse d on d.EntityId = c.EntityId where WarehouseId = @WarehouseId",
                            new { WarehouseId = bin.a_zone.WarehouseId });

                        // Reloads the new serials by serial string, restricted to the warehouse of
                        // bin 2, to get ItemSerialId, ItemMasterId and Qty; only these rows drive
                        // the updates and totals below.
                        var _dbSerialList = conn.Query<a_item_serial>("select ItemSerialId, ItemMasterId, Serial, Qty from a_item_serial a inner join a_bin b on a.BinId = b.BinId inner join a_zone c on b.ZoneId = c.ZoneId where Serial in @Serial and c.WarehouseId = @WarehouseId", new { Serial = _serialArray, WarehouseId = bin.a_zone.WarehouseId }).ToList();
                        List<long> _serialIdList = _dbSerialList.Select(s => s.ItemSerialId).ToList(); // ItemSerialId to Update
                        // One entry per SKU in the batch; the summary queries and the per-SKU loop
                        // use this list.
                        List<int> _distinctSkuList = _dbSerialList.Select(s => (int)s.ItemMasterId).Distinct().ToList();

                        // Marks each reloaded serial as received by user 1 at the database's
                        // current time.
                        conn.Execute("update a_item_serial set IsReceived = true, ReceivedBy = 1, ReceivedDate = now() where ItemSerialId in @Serial", new { Serial = _serialIdList });

                        // Stock Summary
                        var _whSummaries = new List<a_warehouse_summary>();
                        var _zoneSummaries = new List<a_zone_summary>();
                        var _binSummaries = new List<a_bin_summary>();
                        // Loads existing warehouse summaries for these SKUs and this warehouse
                        // together with their logs. The join yields one row per log, so the mapper
                        // keeps one object per WarehouseSummaryId in _whSummaries and appends each
                        // log to it. The returned sequence holds that shared object once per row.
                        // With an inner join, a summary that has no logs is not returned and is
                        // treated as missing below.
                        var warehouseSummary = conn.Query<a_warehouse_summary, a_warehouse_summary_log, a_warehouse_summary>
                            ("select * from a_warehouse_summary a inner join a_warehouse_summary_log b on a.WarehouseSummaryId = b.WarehouseSummaryId where a.ItemMasterId in @ItemMasterId && a.WarehouseId = @WarehouseId",
                            (summary, summary_log) =>
                            {
                                // For a summary with three logs, the first row creates the entry
                                // and the next two only append their logs.
                                var existing = _whSummaries.FirstOrDefault(s => s.WarehouseSummaryId == summary.WarehouseSummaryId);
                                if (existing == null)
                                {
                                    existing = summary;
                                    // The log list is set once, when the summary is first seen, so
                                    // logs from later rows accumulate instead of replacing each
                                    // other.
                                    existing.a_warehouse_summary_log = new List<a_warehouse_summary_log>();
                                    _whSummaries.Add(existing);
                                }
                                existing.a_warehouse_summary_log.Add(summary_log);
                                return existing;
                            }, new { ItemMasterId = _distinctSkuList, WarehouseId = bin.a_zone.WarehouseId },
                            splitOn: "WarehouseSummaryLogId");

                        // Same grouping for zone summaries; a_zone is joined only to filter by the
                        // bin's warehouse.
                        var zoneSummary = conn.Query<a_zone_summary, a_zone_summary_log, a_zone_summary>
                            ("select * from a_zone_summary a inner join a_zone b on a.ZoneId = b.ZoneId inner join a_zone_summary_log c on a.ZoneSummaryId = c.ZoneSummaryId where a.ItemMasterId in @ItemMasterId && b.WarehouseId = @WarehouseId",
                            (summary, summary_log) =>
                            {
                                var existing = _zoneSummaries.FirstOrDefault(s => s.ZoneSummaryId == summary.ZoneSummaryId);
                                if (existing == null)
                                {
                                    existing = summary;
                                    existing.a_zone_summary_log = new List<a_zone_summary_log>();
                                    _zoneSummaries.Add(existing);
                                }
                                existing.a_zone_summary_log.Add(summary_log);
                                return existing;
                            }, new { ItemMasterId = _distinctSkuList, WarehouseId = bin.a_zone.WarehouseId },
                            splitOn: "ZoneSummaryLogId");

                        // Same grouping for bin summaries; bin and zone are joined only to reach
                        // the warehouse filter.
                        var binSummary = conn.Query<a_bin_summary, a_bin_summary_log, a_bin_summary>
                            ("select * from a_bin_summary a inner join a_bin b on a.BinId = b.BinId inner join a_zone c on b.ZoneId = c.ZoneId inner join a_bin_summary_log d on a.BinSummaryId = d.BinSummaryId where a.ItemMasterId in @ItemMasterId && c.WarehouseId = @WarehouseId",
                            (summary, summary_log) =>
                            {
                                var existing = _binSummaries.FirstOrDefault(s => s.BinSummaryId == summary.BinSummaryId);
                                if (existing == null)
                                {
                                    existing = summary;
                                    existing.a_bin_summary_log = new List<a_bin_summary_log>();
                                    _binSummaries.Add(existing);
                                }
                                existing.a_bin_summary_log.Add(summary_log);
                                return existing;
                            }, new { ItemMasterId = _distinctSkuList, WarehouseId = bin.a_zone.WarehouseId },
                            splitOn: "BinSummaryLogId");

                        // Item Uom
                        var _itemUomList = conn.Query<a_item_uom>("select * from a_item_uom where ItemMasterId in @ItemMasterId && IsBase && IsActive", new { ItemMasterId = _distinctSkuList }).ToList();

                        // Each SKU updates its warehouse, zone and bin summary, and each summary's
                        // log for today, in that order.
                        foreach (var sku in _distinctSkuList)
                        {
                            // Sum of Qty over this SKU's reloaded serials; since each generated
                            // serial has Qty 1, this equals the serial count, e.g. 50 serials give
                            // 50.
                            var _skuTotal = _dbSerialList.Where(s => s.ItemMasterId == sku).Sum(s => s.Qty);

                            #region Stock Summary

                            // Looks up the summary in the grouped result; FirstOrDefault returns
                            // the shared object even though it appears once per log row.
                            var whSummary = warehouseSummary.FirstOrDefault(s => s.ItemMasterId == sku);
                            if (whSummary != null)
                            {
                                // An existing summary grows by this batch's total, e.g. Count 120
                                // plus 50 becomes 170.
                                whSummary.Count += _skuTotal;
                                whSummary.UpdatedDate = DateTime.Now;
                            }
                            else
                            {
                                // A new summary starts at this batch's total. If any base unit row
                                // exists for this SKU, ItemUomId is taken from the first row of
                                // _itemUomList; otherwise it is 1.
                                whSummary = new a_warehouse_summary
                                {
                                    WarehouseId = bin.a_zone.WarehouseId,
                                    ItemMasterId = sku,
                                    ItemUomId = _itemUomList.Any(s => s.ItemMasterId == sku) ? _itemUomList.FirstOrDefault().ItemUomId : 1,
                                    Count = _skuTotal,
                                    IsActive = true,
                                    CreatedDate = DateTime.Now
                                };
                            }

                            // If an active log dated today exists, the batch is added to it;
                            // otherwise a new log for today is created.
                            var whSummaryLog = whSummary.a_warehouse_summary_log.FirstOrDefault(s => s.Date == cur_date && s.IsActive);
                            if (whSummaryLog != null)
                            {
                                whSummaryLog.Count += _skuTotal;
                                whSummaryLog.UpdatedDate = DateTime.Now;
                            }
                            else
                            {
                                // The log with the highest WarehouseSummaryLogId supplies the
                                // brought-forward values for the new day; with no logs it is null.
                                var log = whSummary.a_warehouse_summary_log.Any() ? whSummary.a_warehouse_summary_log.OrderByDescending(s => s.WarehouseSummaryLogId).First() : null;

                                // The new daily log's Count holds only this batch, while
                                // BFFromDate and BFCount copy the previous log's Date and Count.
                                // For example, a previous log with Count 120 gives BFCount 120 and
                                // Count 50. With no previous log, BFFromDate is null and BFCount
                                // is 0.
                                whSummaryLog = new a_warehouse_summary_log
                                {
                                    Date = cur_date,
                                    Count = _skuTotal,
                                    BFFromDate = log?.Date,
                                    BFCount = log?.Count ?? 0,
                                    IsActive = true,
                                    CreatedDate = DateTime.Now
                                };

                                // Adding the log to the summary's collection is what gets it
                                // written by AlsoBulkMerge, with its WarehouseSummaryId filled in
                                // by the AfterAction mapping.
                                whSummary.a_warehouse_summary_log.Add(whSummaryLog);
                            }

                            // The summary goes into the write list whether it was loaded or newly
                            // built; BulkMerge then updates or inserts it.
                            _warehouseSummaryList.Add(whSummary);

                            // The zone summary follows the same steps as the warehouse one; a new
                            // zone summary is tied to the bin's ZoneId.
                            var zone_summary = zoneSummary.FirstOrDefault(s => s.ItemMasterId == sku);
                            if (zone_summary != null)
                            {
                                zone_summary.Count += _skuTotal;
                                zone_summary.UpdatedDate = DateTime.Now;
                            }
                            else
                            {
                                zone_summary = new a_zone_summary
                                {
                                    ZoneId = bin.ZoneId,
                                    ItemMasterId = sku,
                                    ItemUomId = _itemUomList.Any(s => s.ItemMasterId == sku) ? _itemUomList.FirstOrDefault().ItemUomId : 1,
                                    Count = _skuTotal,
                                    IsActive = true,
                                    CreatedDate = DateTime.Now
                                };
                            }

                            var zoneSummaryLog = zone_summary.a_zone_summary_log.FirstOrDefault(s => s.Date == cur_date && s.IsActive);
                            if (zoneSummaryLog != null)
                            {
                                zoneSummaryLog.Count += _skuTotal;
                                zoneSummaryLog.UpdatedDate = DateTime.Now;
                            }
                            else
                            {
                                // As for the warehouse log, the highest ZoneSummaryLogId supplies
                                // the brought-forward values.
                                var log = zone_summary.a_zone_summary_log.Any() ? zone_summary.a_zone_summary_log.OrderByDescending(s => s.ZoneSummaryLogId).First() : null;

                                zoneSummaryLog = new a_zone_summary_log
                                {
                                    Date = cur_date,
                                    Count = _skuTotal,
                                    BFFromDate = log?.Date,
                                    BFCount = log?.Count ?? 0,
                                    IsActive = true,
                                    CreatedDate = DateTime.Now
                                };

                                zone_summary.a_zone_summary_log.Add(zoneSummaryLog);
                            }

                            _zoneSummaryList.Add(zone_summary);

                            // The bin summary repeats the same steps for bin 2 itself.
                            var bin_summary = binSummary.FirstOrDefault(s => s.ItemMasterId == sku);
                            if (bin_summary != null)
                            {
                                bin_summary.Count += _skuTotal;
                                bin_summary.UpdatedDate = DateTime.Now;
                            }
                            else
                            {
                                bin_summary = new a_bin_summary
                                {
                                    BinId = bin.BinId,
                                    ItemMasterId = sku,
                                    ItemUomId = _itemUomList.Any(s => s.ItemMasterId == sku) ? _itemUomList.FirstOrDefault().ItemUomId : 1,
                                    Count = _skuTotal,
                                    IsActive = true,
                                    CreatedDate = DateTime.Now
                                };
                            }

                            var binSummaryLog = bin_summary.a_bin_summary_log.FirstOrDefault(s => s.Date == cur_date && s.IsActive);
                            if (binSummaryLog != null)
                            {
                                binSummaryLog.Count += _skuTotal;
                                binSummaryLog.UpdatedDate = DateTime.Now;
                            }
                            else
                            {
                                // The highest BinSummaryLogId supplies the brought-forward values
                                // for a new bin log.
                                var log = bin_summary.a_bin_summary_log.Any() ? bin_summary.a_bin_summary_log.OrderByDescending(s => s.BinSummaryLogId).First() : null;

                                binSummaryLog = new a_bin_summary_log
                                {
                                    Date = cur_date,
                                    Count = _skuTotal,
                                    BFFromDate = log?.Date,
                                    BFCount = log?.Count ?? 0,
                                    IsActive = true,
                                    CreatedDate = DateTime.Now
                                };

                                bin_summary.a_bin_summary_log.Add(binSummaryLog);
                            }

                            _binSummaryList.Add(bin_summary);

                            #endregion Stock Summary
                        }

                        #endregion Stock Takes

                        #region Update Item Transaction

                        // Builds one transaction per ItemMasterId under the single TransactionId
                        // shared by the batch, with one detail row per serial.
                        foreach (var item in _dbSerialList)
                        {
                            // Every group carries the same TransactionId, so this lookup in effect
                            // matches on ItemMasterId alone.
                            var group = _itemTranList.FirstOrDefault(
                                s => s.TransactionId == TransactionId && s.ItemMasterId == item.ItemMasterId);

                            if (group != null)
                            {
                                // Adds the serial's Qty to the group total; e.g. the third Qty-1
                                // serial of a SKU brings TotalQty to 3.
                                group.TotalQty += item.Qty;

                                var detail = new a_item_tran_detail { ItemSerialId = item.ItemSerialId, Qty = item.Qty };
                                group.a_item_tran_detail.Add(detail);
                            }
                            else
                            {
                                // The first serial of a SKU creates a Receiving transaction in the
                                // bin's warehouse, with TotalQty starting at that serial's Qty.
                                group = new a_item_tran
                                {
                                    TransactionId = TransactionId,
                                    TranType = "Receiving",
                                    ItemMasterId = (int)item.ItemMasterId,
                                    IsInventoryTransaction = true,
                                    TotalQty = item.Qty,
                                    TransactionWarehouseId = bin.a_zone.WarehouseId,
                                    TransactionBy = 1,
                                    TransactionDate = DateTime.Now
                                };

                                var detail = new a_item_tran_detail { ItemSerialId = item.ItemSerialId, Qty = item.Qty };
                                group.a_item_tran_detail.Add(detail);

                                _itemTranList.Add(group);
                            }

                            // System Log
                            var _sLog = new a_system_log()
                            {
                                Controller = "Receiving",
                                Action = "UpdateReceivingOrder",
                                CompanyId = _companyId,
                                Operation = "Normal Receiving",
                                Description = "Serial Processing [Serial: " + item.Serial + "]"
                            };
                            // One log row per serial, carrying the company found earlier and the
                            // serial text in its description.
                            _systemLogList.Add(_sLog);
                        }

                        #endregion Update Item Transaction

                        // Merges the summaries and then their logs; the AfterAction mapping copies
                        // each parent's id into its logs between the two steps.
                        conn.BulkMerge(_warehouseSummaryList).AlsoBulkMerge(s => s.a_warehouse_summary_log);
                        conn.BulkMerge(_zoneSummaryList).AlsoBulkMerge(s => s.a_zone_summary_log);
                        conn.BulkMerge(_binSummaryList).AlsoBulkMerge(s => s.a_bin_summary_log);
                        // Inserts the transactions, then their details, which get ItemTranId
                        // through the same mapping.
                        conn.BulkInsert(_itemTranList).AlsoBulkInsert(s => s.a_item_tran_detail);
                        // System log rows have no children and are inserted on their own.
                        conn.BulkInsert(_systemLogList);
                    }
                }
                // Reached after mode 1 finishes or straight away for any other mode.
                _queryResponse.Success = true;
                _queryResponse.Message = "Successfully retrieved";
            }
            catch (Exception ex)
            {
                _queryResponse.Success = false;
                // The exception is not rethrown, so callers see only Success false and the text
                // from LogHelper.GetExceptionMessage.
                _queryResponse.Message = LogHelper.GetExceptionMessage(ex);
            }

            return _queryResponse;
        }

    }
}

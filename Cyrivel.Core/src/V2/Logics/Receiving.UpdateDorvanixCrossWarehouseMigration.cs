/*
 * Moves serial-tracked stock into the receiving staging bin of a destination warehouse and records
 * the move as a migration transaction. It does this in one transaction: for each request detail it
 * finds the staging bin, reads the serials' current bins, relocates the serials, and builds
 * transaction records and a list of touched bin/item/UOM keys. After the loop it bulk-inserts the
 * transactions with their details, then rebuilds bin, zone and warehouse summaries and their logs
 * from the collected keys. Any failed lookup or exception leaves the scope uncompleted, so every
 * serial update made so far is rolled back.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Cyrivel.Core.V2.Logics
{
    using Cyrivel.Core.V2.Helpers;
    using Cyrivel.Core.V2.Models;
    using Cyrivel.Data.Model;
    using Dapper;
    using JsonDataClass.HHT;
    using JsonDataClass.Dorvanix;
    using JsonDataClass.Dorvanix.V2;
    using MongoDB.Driver;
    using RestSharp;
    using System.Data;
    using System.Data.Entity;
    using System.Transactions;
    using static Dapper.SqlMapper;
    using JsonResponse = JsonDataClass.Dorvanix.V2.JsonResponse;
    using TransactionOptions = System.Transactions.TransactionOptions;

    public static partial class Receiving
    {
        /// <summary>
        /// Returns Success = true only after the scope has been completed; a missing staging bin
        /// returns Success = false with a message.
        /// </summary>
        public static async Task<JsonResponse> UpdateDorvanixCrossWarehouseMigration(JsonCrossWarehouseAdjustPosting requestBody, int userId)
        {
            // Success stays at its default until one of the two explicit assignments below.
            JsonResponse resp = new JsonResponse();

            // ReadCommitted with a one-minute timeout; a longer run aborts the transaction.
            var options = new TransactionOptions
            {
                Timeout = TimeSpan.FromMinutes(1),
                IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted
            };
            // RequiresNew runs this work in its own transaction even if the caller has one, and
            // async flow lets the scope follow the awaits below.
            using (var scope = new TransactionScope(TransactionScopeOption.RequiresNew, options, TransactionScopeAsyncFlowOption.Enabled))
            {
                using (var connection = new CyrivelDataEntities().Database.Connection)
                {
                    // The Dapper Plus context shares this connection, so the bulk writes at the
                    // end run in the same transaction as the Dapper queries.
                    using (var context = new Z.Dapper.Plus.DapperPlusContext(connection))
                    {
                        // Each mapping names its table and identity column so that generated keys
                        // are read back after insert or merge.
                        context.Entity<a_item_tran_detail>().Table("a_item_tran_detail").Identity(x => x.ItemTranDetailId);
                        // The child collection is ignored as a column. After an insert or merge,
                        // the callback copies the new ItemTranId into each detail, so the later
                        // AlsoBulkInsert writes details with the correct parent key.
                        context.Entity<a_item_tran>().Table("a_item_tran").Identity(x => x.ItemTranId).Ignore(x => x.a_item_tran_detail)
                            .AfterAction((Z.Dapper.Plus.DapperPlusActionKind ActionType, a_item_tran x) =>
                            {
                                if (ActionType == Z.Dapper.Plus.DapperPlusActionKind.Insert || ActionType == Z.Dapper.Plus.DapperPlusActionKind.Merge)
                                {
                                    x.a_item_tran_detail.ToList().ForEach(s =>
                                    {
                                        s.ItemTranId = x.ItemTranId;
                                    });
                                }
                            });

                        // Same parent-key propagation as for item transactions, here from
                        // warehouse summaries to their log rows.
                        context.Entity<a_warehouse_summary_log>().Table("a_warehouse_summary_log").Identity(x => x.WarehouseSummaryLogId);
                        context.Entity<a_warehouse_summary>().Table("a_warehouse_summary").Identity(x => x.WarehouseSummaryId).Ignore(x => x.a_warehouse_summary_log)
                            .AfterAction((Z.Dapper.Plus.DapperPlusActionKind ActionType, a_warehouse_summary x) =>
                            {
                                if (ActionType == Z.Dapper.Plus.DapperPlusActionKind.Insert || ActionType == Z.Dapper.Plus.DapperPlusActionKind.Merge)
                                {
                                    x.a_warehouse_summary_log.ToList().ForEach(s =>
                                    {
                                        s.WarehouseSummaryId = x.WarehouseSummaryId;
                                    });
                                }
                            });

                        // Same pattern for zone summaries and their logs.
                        context.Entity<a_zone_summary_log>().Table("a_zone_summary_log").Identity(x => x.ZoneSummaryLogId);
                        context.Entity<a_zone_summary>().Table("a_zone_summary").Identity(x => x.ZoneSummaryId).Ignore(x => x.a_zone_summary_log)
                            .AfterAction((Z.Dapper.Plus.DapperPlusActionKind ActionType, a_zone_summary x) =>
                            {
                                if (ActionType == Z.Dapper.Plus.DapperPlusActionKind.Insert || ActionType == Z.Dapper.Plus.DapperPlusActionKind.Merge)
                                {
                                    x.a_zone_summary_log.ToList().ForEach(s =>
                                    {
                                        s.ZoneSummaryId = x.ZoneSummaryId;
                                    });
                                }
                            });

                        // Same pattern for bin summaries and their logs.
                        context.Entity<a_bin_summary_log>().Table("a_bin_summary_log").Identity(x => x.BinSummaryLogId);
                        context.Entity<a_bin_summary>().Table("a_bin_summary").Identity(x => x.BinSummaryId).Ignore(x => x.a_bin_summary_log)
                            .AfterAction((Z.Dapper.Plus.DapperPlusActionKind ActionType, a_bin_summary x) =>
                            {
                                if (ActionType == Z.Dapper.Plus.DapperPlusActionKind.Insert || ActionType == Z.Dapper.Plus.DapperPlusActionKind.Merge)
                                {
                                    x.a_bin_summary_log.ToList().ForEach(s =>
                                    {
                                        s.BinSummaryId = x.BinSummaryId;
                                    });
                                }
                            });

                        // These two lists collect data from every detail and are written only
                        // after the loop, so all details share one bulk insert and one summary
                        // pass.
                        List<a_item_tran> itemTranList = new List<a_item_tran>();
                        // Each entry is a bin plus item plus UOM key whose summary must be
                        // recomputed, covering both the bins being emptied and the staging bin
                        // being filled.
                        List<SummaryModelSimple> binSummaries = new List<SummaryModelSimple>();
                        foreach (var detail in requestBody.Details)
                        {
                            // A detail with an empty serial list is skipped entirely and
                            // contributes nothing to transactions or summaries.
                            if (detail.SerialIdList.Any())
                            {
                                string receivingStagingBinSql = @"
                                                        SELECT 
	                                                        bin.BinId,
                                                            zone.ZoneId,
                                                            zone.WarehouseId
                                                        FROM a_bin bin
                                                        INNER JOIN a_zone zone
	                                                        ON bin.ZoneId = zone.ZoneId
                                                        WHERE zone.WarehouseId = @WarehouseId AND bin.IsReceivingStaging
                            ";

                                // With no ORDER BY, a warehouse that has several staging bins
                                // yields whichever row the database returns first.
                                var receivingStagingBin = await connection.QueryFirstOrDefaultAsync<BinDetailSimple>(receivingStagingBinSql, new
                                {
                                    WarehouseId = detail.WarehouseId,
                                }).ConfigureAwait(false);

                                // Returning here without calling Complete makes the disposed scope
                                // roll back the serial updates of earlier details.
                                if (receivingStagingBin == null || receivingStagingBin.BinId <= 0)
                                {
                                    resp.Success = false;
                                    resp.Message = "No receiving staging bin setup for one of the brand";
                                    return resp;
                                }
                                // Inactive or unknown serial ids produce no row. TransactionId is
                                // a placeholder 0; WarehouseId is the destination warehouse, and
                                // OriginBin is each serial's bin before the move.
                                string transactionSerialSql = @"
                                                        SELECT 
                                                            ItemSerialId,
                                                            0 AS TransactionId,
                                                            Qty,
                                                            ItemMasterId,
                                                            ItemUomId,
                                                            @Warehouse AS WarehouseId,
                                                            @Type AS TransactionType,
                                                            BinId AS OriginBin
                                                        FROM a_item_serial
                                                        WHERE ItemSerialId IN @SerialId AND IsActive
                            ";
                                // This runs before the UPDATE below so that OriginBin still holds
                                // the pre-move bin. Dapper buffers these rows by default and
                                // expands the list into an IN parameter set.
                                var serialTranDetailList = await connection.QueryAsync<TransactionModel>(transactionSerialSql.ToString(), new
                                {
                                    Warehouse = detail.WarehouseId,
                                    Type = (int)JsonDataClass.TransactionType.Migration,
                                    SerialId = detail.SerialIdList
                                }).ConfigureAwait(false);

                                // Gives the zone and warehouse of every bin the active serials
                                // currently occupy. Each bin joins to exactly one zone, so MIN
                                // only satisfies GROUP BY and does not change the values.
                                string batchSql = @"
                                                    SELECT 
                                                        bin.BinId, 
                                                        MIN(zone.ZoneId) AS ZoneId,
                                                        MIN(zone.WarehouseId) AS WarehouseId
                                                    FROM a_item_serial iserial
                                                    INNER JOIN a_bin bin 
                                                        ON iserial.BinId = bin.BinId
                                                    INNER JOIN a_zone zone 
                                                        ON bin.ZoneId = zone.ZoneId
                                                    WHERE iserial.ItemSerialId IN @Serial AND iserial.IsActive
                                                    GROUP BY bin.BinId
                            ";

                                var result = await connection.QueryAsync<BinDetailSimple>(batchSql, new
                                {
                                    Serial = detail.SerialIdList,
                                }).ConfigureAwait(false);
                                // This is also read before the update, since afterwards every
                                // serial would report the staging bin.
                                var originBinDetails = result.ToList();

                                // Moves the serials to the staging bin, detaches them from any
                                // parent serial, marks them received by this user, and clears the
                                // picked, issued, transit, sold and missing flags. Only active
                                // serials are touched.
                                string updateSerialSql = "UPDATE a_item_serial SET BinId = @BinId, ParentSerialId = NULL, IsReceived = true, ReceivedBy = @User, ReceivedDate = @ReceivedDate, IsPicked = false, IsIssued = false, IsTransferTransit = false, IsSold = false, IsMissing = false, UpdatedDate = @UpdatedDate WHERE ItemSerialId IN @Serial AND IsActive";

                                await connection.ExecuteAsync(updateSerialSql, new
                                {
                                    Serial = detail.SerialIdList,
                                    BinId = receivingStagingBin.BinId,
                                    User = userId,
                                    ReceivedDate = DateTime.Now,
                                    UpdatedDate = DateTime.Now
                                }).ConfigureAwait(false);

                                // The id is a 17-digit timestamp string running from year down to
                                // milliseconds, shared by all transaction rows built for this
                                // detail.
                                string tranId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                                // The helper is given the pre-move rows, so the transactions carry
                                // the origin bins and the destination warehouse.
                                itemTranList.AddRange(InventoryHelper.GetItemTran(tranId, serialTranDetailList, true, userId, ""));

                                // This is empty only when none of the requested serials is active.
                                if (originBinDetails.Any())
                                {
                                    // Serials already sitting in the staging bin are left out here
                                    // because the staging bin gets its own entries below. For
                                    // example, item A/UOM 1 with two serials from bin 10 and one
                                    // from bin 12, moving to staging bin 50, gives keys (10,A,1)
                                    // and (12,A,1) here and (50,A,1) below. Every row must carry
                                    // item and UOM ids, or .Value throws.
                                    binSummaries.AddRange(serialTranDetailList.Where(x => x.OriginBin != receivingStagingBin.BinId).GroupBy(x => new { x.ItemMasterId, x.ItemUomId, x.OriginBin }).Select(y => new SummaryModelSimple
                                    {
                                        BinDetail = originBinDetails.FirstOrDefault(x => x.BinId == y.Key.OriginBin),
                                        ItemMasterId = y.Key.ItemMasterId.Value,
                                        ItemUomId = y.Key.ItemUomId.Value
                                    }).ToList());
                                }

                                // Adds one staging-bin key per item/UOM pair, whatever bins the
                                // serials came from.
                                binSummaries.AddRange(serialTranDetailList.GroupBy(x => new { x.ItemMasterId, x.ItemUomId }).Select(y => new SummaryModelSimple
                                {
                                    BinDetail = receivingStagingBin,
                                    ItemMasterId = y.Key.ItemMasterId.Value,
                                    ItemUomId = y.Key.ItemUomId.Value
                                }).ToList());

                            }
                        }

                        // Parents are inserted first, and the AfterAction above fills ItemTranId
                        // on their details before AlsoBulkInsert writes them.
                        if (itemTranList.Any())
                        {
                            context.BulkInsert(itemTranList).AlsoBulkInsert(tran => tran.a_item_tran_detail);
                        }

                        InventorySummary inventorySumary = new InventorySummary();
                        // The helper queries over this connection inside the scope, so it sees the
                        // serial moves made above; a merge updates existing summary rows or
                        // inserts new ones.
                        inventorySumary.BinSummaryList = await InventoryHelper.GetBinSummarySerialCount(binSummaries, connection).ConfigureAwait(false);
                        if (inventorySumary.BinSummaryList.Any())
                        {
                            context.BulkMerge(inventorySumary.BinSummaryList).AlsoBulkMerge(summary => summary.a_bin_summary_log);
                        }

                        // Zone and warehouse summaries are both derived from the same collected
                        // keys, after the bin summaries have been merged.
                        inventorySumary.ZoneSummaryList = await InventoryHelper.GetZoneSumaryFromBinSummary(binSummaries, connection).ConfigureAwait(false);
                        if (inventorySumary.ZoneSummaryList.Any())
                        {
                            context.BulkMerge(inventorySumary.ZoneSummaryList).AlsoBulkMerge(summary => summary.a_zone_summary_log);
                        }

                        // Merged last, completing the bin, zone, warehouse order used in this
                        // method.
                        inventorySumary.WarehouseSummaryList = await InventoryHelper.GetWarehouseSummaryFromZoneSummary(binSummaries, connection).ConfigureAwait(false);
                        if (inventorySumary.WarehouseSummaryList.Any())
                        {
                            context.BulkMerge(inventorySumary.WarehouseSummaryList).AlsoBulkMerge(summary => summary.a_warehouse_summary_log);
                        }
                    }
                }

                // The commit happens when the scope is disposed after Complete. An exception
                // anywhere above skips this call, so the transaction rolls back and the exception
                // reaches the caller.
                scope.Complete();
                resp.Success = true;
            }

            // This point is reached only after a successful commit, because the failure path
            // returns from inside the scope.
            return resp;
        }
    }
}

/*
 * Moves a set of serial-tracked items into one destination bin as a putaway, with all reads and
 * writes in a single new transaction. It first reads each serial's current bin and item data, then
 * reassigns the serials to the destination bin. It then records item transactions with their
 * detail rows and recomputes bin and zone summaries for both the origin bins and the destination
 * bin. Raw Dapper queries and Dapper Plus bulk operations share one connection, and the entity
 * mappings must be configured before any bulk call relies on them.
 */
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using JsonDataClass.Dorvanix.V2;
using Z.Dapper.Plus;
using Dapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Receiving
    {
        /// <summary>
        /// Returns a response whose Success is set to true only after the scope is marked complete;
        /// any exception thrown inside propagates to the caller instead of producing a failed
        /// response.
        /// </summary>
        public static async Task<JsonResponse> UpdateDorvanixPutaway(JsonPutawayPosting requestBody, int userId, int compId)
        {
            JsonResponse resp = new JsonResponse();

            // Caps the whole putaway at one minute under read-committed isolation.
            var transactionOption = new TransactionOptions
            {
                Timeout = TimeSpan.FromMinutes(1),
                IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted
            };

            // RequiresNew keeps this work out of any surrounding ambient transaction, and async
            // flow must be enabled because the ambient transaction has to survive the awaits
            // inside the block.
            using (var scope = new TransactionScope(TransactionScopeOption.RequiresNew, transactionOption, TransactionScopeAsyncFlowOption.Enabled))
            {
                // This one connection serves both the Dapper queries and the bulk context, so
                // every statement below runs inside the same scope.
                using (var connection = new CyrivelDataEntities().Database.Connection)
                {
                    using (var context = new DapperPlusContext(connection))
                    {
                        // Identity mappings let Dapper Plus read generated keys back into the
                        // inserted objects.
                        context.Entity<a_discrepancy_log>().Identity(log => log.DiscrepancyLogId);
                        context.Entity<a_item_tran_detail>()
                            .Table("a_item_tran_detail")
                            .Identity(x => x.ItemTranDetailId);
                        // The detail collection is ignored as a column; after each insert or merge
                        // of a transaction row, the AfterAction copies its new ItemTranId into
                        // every detail, so the chained detail insert writes the correct foreign
                        // key.
                        context.Entity<a_item_tran>()
                            .Table("a_item_tran")
                            .Identity(x => x.ItemTranId)
                            .Ignore(x => x.a_item_tran_detail)
                            .AfterAction((ActionType, x) => {
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.InsertOrUpdate) {
                                    x.a_item_tran_detail.ToList().ForEach(s => s.ItemTranId = x.ItemTranId);
                                }
                            });
                        context.Entity<a_warehouse_summary_log>()
                            .Table("a_warehouse_summary_log")
                            .Identity(x => x.WarehouseSummaryLogId);
                        // The same parent-then-child key propagation as for transactions, here
                        // from warehouse summary to its log rows.
                        context.Entity<a_warehouse_summary>()
                            .Table("a_warehouse_summary")
                            .Identity(x => x.WarehouseSummaryId)
                            .Ignore(x => x.a_warehouse_summary_log)
                            .AfterAction((ActionType, x) => {
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.InsertOrUpdate) {
                                    x.a_warehouse_summary_log.ToList().ForEach(s => s.WarehouseSummaryId = x.WarehouseSummaryId);
                                }
                            });
                        context.Entity<a_zone_summary_log>()
                            .Table("a_zone_summary_log")
                            .Identity(x => x.ZoneSummaryLogId);
                        // Zone summaries copy their generated ZoneSummaryId into their log rows
                        // after insert or merge.
                        context.Entity<a_zone_summary>()
                            .Table("a_zone_summary")
                            .Identity(x => x.ZoneSummaryId)
                            .Ignore(x => x.a_zone_summary_log)
                            .AfterAction((ActionType, x) => {
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.InsertOrUpdate) {
                                    x.a_zone_summary_log.ToList().ForEach(s => s.ZoneSummaryId = x.ZoneSummaryId);
                                }
                            });
                        context.Entity<a_bin_summary_log>()
                            .Table("a_bin_summary_log")
                            .Identity(x => x.BinSummaryLogId);
                        // Bin summaries pass their BinSummaryId to their log rows, which the bin
                        // summary merge further down depends on.
                        context.Entity<a_bin_summary>()
                            .Table("a_bin_summary")
                            .Identity(x => x.BinSummaryId)
                            .Ignore(x => x.a_bin_summary_log)
                            .AfterAction((ActionType, x) => {
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.InsertOrUpdate)
                                {
                                    x.a_bin_summary_log.ToList().ForEach(s => s.BinSummaryId = x.BinSummaryId);
                                }
                            });
                        // Builds one transaction row per serial, taking OriginBin from the
                        // serial's current BinId. It must run before the bin update below, or the
                        // origin would read as the destination.
                        string sql = @"
                                                        SELECT 
                                                            ItemSerialId,
                                                            0 AS TransactionId,
                                                            Qty,
                                                            ItemMasterId,
                                                            ItemUomId,
                                                            @Warehouse AS WarehouseId,
                                                            @Type AS TransactionType,
                                                            BinId AS OriginBin, 
                                                            @Destination AS DestinationBin
                                                        FROM a_item_serial
                                                        WHERE ItemSerialId IN @Serial
                        ";
                        // Dapper expands the IN @Serial list into one parameter per id; ids with
                        // no matching serial produce no row.
                        IEnumerable<TransactionModel> serialTranDetailList = await connection.QueryAsync<TransactionModel>(sql, new
                        {
                            Warehouse = requestBody.WarehouseId,
                            Type = (int)JsonDataClass.TransactionType.Putaway,
                            Destination = requestBody.DestinationBinId,
                            Serial = requestBody.EpcDetails
                        }).ConfigureAwait(false);

                        // Looks up zone and warehouse for each origin bin, grouped to one row per
                        // BinId. Like the query above, it has to run before the serials are moved.
                        string sql2 = @"
                                            SELECT 
                                                bin.BinId, 
                                                zone.ZoneId AS ZoneId,
                                                zone.WarehouseId AS WarehouseId
                                            FROM a_item_serial iserial
                                            INNER JOIN a_bin bin 
                                                ON iserial.BinId = bin.BinId
                                            INNER JOIN a_zone zone 
                                                ON bin.ZoneId = zone.ZoneId
                                            WHERE iserial.ItemSerialId IN @Serial 
                                            GROUP BY bin.BinId
                        ";

                        IEnumerable<BinDetailSimple> binDetails = await connection.QueryAsync<BinDetailSimple>(sql2, new
                        {
                            Serial = requestBody.EpcDetails
                        }).ConfigureAwait(false);

                        // Reassigns every requested serial to the destination bin in one
                        // statement.
                        string sql3 = "UPDATE a_item_serial SET BinId = @Bin, UpdatedDate = @UpdatedDate WHERE ItemSerialId IN @Serial";
                        await connection.ExecuteAsync(sql3, new
                        {
                            Bin = requestBody.DestinationBinId,
                            UpdatedDate = DateTime.Now,
                            Serial = requestBody.EpcDetails
                        }).ConfigureAwait(false);

                        // Insert to a_item_tran
                        List<a_item_tran> itemTranList = InventoryHelper.GetItemTran(DateTime.Now.ToString("yyyyMMddHHmmssfff"), serialTranDetailList, true, userId, "");

                        // Skips the bulk call when no transactions were built, for example when no
                        // serial matched.
                        if (itemTranList.Any())
                        {
                            // Parent rows are inserted first so the AfterAction can hand their
                            // keys to the details before those are inserted.
                            context.BulkInsert(itemTranList)
                                .AlsoBulkInsert(tran => tran.a_item_tran_detail);
                        }

                        // Here goes for bin summary
                        List<SummaryModelSimple> binSummaries = new List<SummaryModelSimple>();

                        // One entry per item, UOM and origin bin, carrying that bin's zone and
                        // warehouse. Example: three serials of the same item and UOM, two in bin
                        // 10 and one in bin 11, yield two origin entries.
                        binSummaries = serialTranDetailList.GroupBy(x => new
                        {
                            x.ItemMasterId,
                            x.ItemUomId,
                            x.OriginBin
                        })
                        .Select(y => new SummaryModelSimple()
                        {
                            BinDetail = binDetails.FirstOrDefault(x => x.BinId == y.Key.OriginBin),
                            ItemMasterId = y.Key.ItemMasterId.Value,
                            ItemUomId = y.Key.ItemUomId.Value
                        })
                        .ToList();

                        // Loads the destination bin; its zone supplies the warehouse for the
                        // destination entries.
                        a_bin binLocation = StandardHelper.GetBinLocationById(requestBody.DestinationBinId);
                        // Adds one destination entry per item and UOM, no matter which bins the
                        // serials came from, so the example above adds a single entry for the
                        // destination bin.
                        binSummaries.AddRange(serialTranDetailList.GroupBy(x => new
                        {
                            x.ItemMasterId,
                            x.ItemUomId,
                        })
                        .Select(y => new SummaryModelSimple()
                        {
                            BinDetail = new BinDetailSimple()
                            {
                                BinId = binLocation.BinId,
                                ZoneId = binLocation.ZoneId,
                                WarehouseId = binLocation.a_zone.WarehouseId,
                            },
                            ItemMasterId = y.Key.ItemMasterId.Value,
                            ItemUomId = y.Key.ItemUomId.Value,

                        })
                        .ToList());

                        InventorySummary inventorySumary = new InventorySummary();
                        // The helper builds bin summary rows from the combined origin and
                        // destination entries, using the shared connection.
                        inventorySumary.BinSummaryList = await InventoryHelper.GetBinSummarySerialCount(binSummaries, connection).ConfigureAwait(false);

                        if (inventorySumary.BinSummaryList.Any())
                        {
                            // Merge inserts new summary rows or updates existing ones, and the bin
                            // summary AfterAction passes keys to the log rows merged after them.
                            context.BulkMerge(inventorySumary.BinSummaryList)
                                .AlsoBulkMerge(summary => summary.a_bin_summary_log);
                        }

                        // Zone summaries are derived from the same combined entry list, so zones
                        // of both origin and destination bins are refreshed.
                        inventorySumary.ZoneSummaryList = await InventoryHelper.GetZoneSumaryFromBinSummary(binSummaries, connection).ConfigureAwait(false);

                        if (inventorySumary.ZoneSummaryList.Any())
                        {
                            context.BulkMerge(inventorySumary.ZoneSummaryList)
                                .AlsoBulkMerge(summary => summary.a_zone_summary_log);
                        }
                    }
                }
                // Marks the scope for commit on disposal; if anything above throws, this line is
                // skipped and all updates, inserts and merges are rolled back.
                scope.Complete();
                resp.Success = true;
            }
            // Returned after the scope is disposed, so a successful response is only sent once the
            // commit has happened.
            return resp;
        }
    }
}
